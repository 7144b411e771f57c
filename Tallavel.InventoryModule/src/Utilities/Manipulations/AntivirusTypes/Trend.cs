/*
 * Works out signature age in two ways. Trend finds its folder through one of two registry values,
 * reads pccillin.ini and takes the newest date listed after the [LastUpdateDate] header. TrendSmb
 * instead takes the newest last-write time among the matching files in the software's install
 * location. Each sets UpToDate to 1 when that newest date is recent enough and to 0 otherwise, and
 * both fill in Vendor when none was given.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Trend : BaseAntiVirus
    {
        #region fields
        /// <summary>
        /// Matches the header line that opens the section holding per-component update times.
        /// </summary>
        private static readonly Regex _lastUpdate = new Regex( @"\[LastUpdateDate\]", RegexOptions.IgnoreCase | RegexOptions.Compiled );

        //[NoUpdate]
        //CCServer_IP=0.0.0.0
        //CURRENTUPDATEMODULE=-1
        //Schedule_Order=1,0,2,3,4,
        //ProcessCount=-1
        //Delay_Time=20
        //Download_Source=http://

        //[Version - 0]
        //Major_Version=16
        //Minor_Version=50

        //[LastUpdateDate]
        //OSE=2014/10/30/10:23
        //Spyware=2014/10/17/07:03
        //VSAPI=2014/10/30/12:03
        //Signature=2014/11/06/10:37
        //DEFWATCH=2014/10/30/10:24
        //DCS=2014/10/30/10:17
        //PEC_Server=2014/10/30/10:27
        //PCC=2014/10/17/09:14
        //BehaviorMonitor=2014/10/24/11:37
        private static readonly Regex _updateTimestamp = new Regex( @"\w+=(?<date>\d\d\d\d/\d\d/\d\d)", RegexOptions.Compiled );
        #endregion

        public Trend( Software softwareEntry, string name, string vendor, string version )
            : base( softwareEntry, name, vendor, version )
        {
            // The check is on the constructor argument, so Vendor is replaced only when the caller
            // gave none.
            if( String.IsNullOrEmpty( vendor ) )
            {
                Vendor = "Trend Micro";
            }
            //registry key HKEY_LOCAL_MACHINE, subkey Software\TrendMicro\PC-cillin, value "Application Path"
            var tmDir = (string) GetRegistryKey( "Software\\TrendMicro\\PC-cillin", "Application Path" );
            //registry key HKEY_LOCAL_MACHINE, subkey Software\TrendMicro\PC-cillinNTCorp\CurrentVersion, value "Application Path"
            if( String.IsNullOrEmpty( tmDir ) )
            {
                // The second registry location is tried only when the first gives no path.
                tmDir = (string) GetRegistryKey( "Software\\TrendMicro\\PC-cillinNTCorp\\CurrentVersion", "Application Path" );
            }
            if( String.IsNullOrEmpty( tmDir ) )
            {
                Logger.Warn( "failed to find TrendMicro directory in registry" );
                return;
            }

            //file 6.5_INTL_32bit/coreServiceShell.exe path C:\Program Files (x86)\Trend Micro\Security Agent\pccillin.ini
            var iniFile = new FileInfo( Path.Combine( tmDir, "pccillin.ini" ) );
            if( !iniFile.Exists )
            {
                Logger.Warn( "missing ini file {0} for Trend", iniFile );
                return;
            }

            // Lines before the header are skipped, and the header line itself only sets the flag.
            // Once set, the flag is never cleared, so every later line that matches the timestamp
            // pattern counts, including lines in later sections.
            var inUpdateSection = false;
            var maxSigTime = DateTime.MinValue;
            var lines = File.ReadAllLines( iniFile.FullName );
            foreach( var line in lines )
            {
                if( !inUpdateSection )
                {
                    inUpdateSection = _lastUpdate.IsMatch( line );
                    continue;
                }

                var updateMatch = _updateTimestamp.Match( line );
                if( !updateMatch.Success )
                {
                    continue;
                }

                var update_time_str = updateMatch.Groups[ "date" ].ToString();
                Logger.Debug( "found Trend sigdate {0}", update_time_str );

                var updateTime = DateTime.ParseExact( update_time_str, "yyyy/MM/dd", CultureInfo.InvariantCulture );
                // Keeps the newest date: with lines dated three and nine days ago, the three-day
                // one wins.
                if( maxSigTime == DateTime.MinValue || updateTime > maxSigTime )
                {
                    maxSigTime = updateTime;
                }
            }

            // When no dated line follows the header, UpToDate stays as it was.
            if( maxSigTime == DateTime.MinValue )
            {
                return;
            }
            // The allowed age is eleven days: a newest date nine days old gives 1, and one eleven
            // days old gives 0.
            double daysOld = ( DateTime.Today - maxSigTime ).TotalDays;
            Logger.Info( "Trend Micro PC-cillin Internet Security sigdate: {0} ({1} days old)", maxSigTime, daysOld );
            //Determine staleness, should be less than one week.. assuming everybody updates on Saturday =)
            UpToDate = ( daysOld < 7 + 4 ? 1 : 0 );
        }
    }

    public class TrendSmb : BaseAntiVirus
    {
        public TrendSmb( Software softwareEntry, string name, string vendor, string version )
            : base( softwareEntry, name, vendor, version )
        {
            if( String.IsNullOrEmpty( vendor ) )
            {
                Vendor = "Trend Micro";
            }
            // A missing install location, folder or matching file leaves UpToDate unchanged.
            var installLocation = softwareEntry.InstallLocation;
            if( String.IsNullOrEmpty( installLocation ) )
            {
                return;
            }

            //sweet tap dance! Let's find the newest definition file and use it
            if( !Directory.Exists( installLocation ) )
            {
                return;
            }
            // The newest file is chosen by last write time in UTC, and its age is compared against
            // the UTC clock.
            var newestPatternFile = Directory.GetFiles( installLocation, "*lpt$vpn*" )
                                             .Select( f => new FileInfo( f ) )
                                             .OrderByDescending( fi => fi.LastWriteTimeUtc )
                                             .FirstOrDefault();
            if( newestPatternFile == null )
            {
                Logger.Warn( "Failed to find TrendSmb definitions" );
                return;
            }
            Logger.Info( "Trend Micro Security Server for SMB sigdate: {0}", newestPatternFile.LastWriteTimeUtc );
            var days = DateTime.UtcNow.Subtract( newestPatternFile.LastWriteTimeUtc ).TotalDays;
            UpToDate = ( days < 7 ? 1 : 0 ); //less than one week
        }
    }
}
