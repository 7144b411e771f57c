/*
 * Judges the age of Panda signatures. It reads the install folder from the registry, opens
 * Titanium.ini there and parses each PavSigDate line; a date under four days old sets UpToDate to
 * 1, and an older one sets it to 0. PandaAdminSecure reuses this unchanged.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Panda : BaseAntiVirus
    {
        private static readonly Regex _upToDate = new Regex( @"PavSigDate=(?<date>\d\d-\d\d-\d\d\d\d)" );

        public Panda( Software softwareEntry, string name, string vendor, string version )
            : base( softwareEntry, name, vendor, version )
        {
            //registry key HKEY_LOCAL_MACHINE, subkey Software\Panda Software\Panda Antivirus Lite, value "DIR"
            var pandaDir = (string) GetRegistryKey( "Software\\Panda Software\\Panda Antivirus Lite", "DIR" );
            // A missing registry value or ini file leaves UpToDate as the base class set it.
            if( string.IsNullOrEmpty( pandaDir ) )
            {
                return;
            }

            //file XP_SP3_X86_ENG/pandaav.exe /dir "C:\Program Files\Panda Software\Panda Antivirus Lite/Titanium.ini"
            var iniFile = new FileInfo( Path.Combine( pandaDir, "Titanium.ini" ) );
            if( !iniFile.Exists )
            {
                return;
            }

            Logger.Debug( "retrieving update info from {0}", iniFile );

            //Grab last sigdate
            //PavSigDate=10-16-2014
            var lines = File.ReadAllLines( iniFile.FullName );
            // Every matching line overwrites UpToDate, so the last match in the file decides the
            // result.
            foreach( var line in lines )
            {
                var match = _upToDate.Match( line );
                if( match.Success )
                {
                    var panda_date_str = match.Groups[ "date" ].ToString();
                    Logger.Debug( "found Panda sigdate {0}", panda_date_str );

                    // DateTime.Parse reads the matched text using the current culture's date
                    // rules.
                    var panda_date = DateTime.Parse( panda_date_str );
                    // Age is measured against the UTC clock: 3.5 days gives 1, and 4 or more gives
                    // 0.
                    var days = DateTime.UtcNow.Subtract( panda_date ).TotalDays;
                    UpToDate = ( days < 4 ? 1 : 0 ); //probably has a 3-day update cycle for sigs, so if missed one it shouldn't show
                }
            }
        }
    }

    /// <summary>
    /// Adds nothing to Panda, so the same registry and ini lookup applies.
    /// </summary>
    public class PandaAdminSecure : Panda
    {
        public PandaAdminSecure( Software softwareEntry, string name, string vendor, string version )
            : base( softwareEntry, name, vendor, version )
        {
        }
    }
}
