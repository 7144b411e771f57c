/*
 * Judges whether the Norton signatures are current from the registry. Each subkey name that ends
 * in eight digits, a dot and more digits yields a date. The latest of those dates sets UpToDate to
 * 1 when it is recent enough and to 0 otherwise.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Norton : BaseAntiVirus
    {
        public Norton( Software softwareEntry, string name, string vendor, string version )
            : base( softwareEntry, name, vendor, version )
        {
            var regPath = "SOFTWARE\\Symantec\\SharedDefs";
            using( var key = Registry.LocalMachine.OpenSubKey( regPath ) )
            {
                // When the key is missing, or no subkey name matches, UpToDate keeps whatever
                // value the base class gave it.
                if( key == null )
                {
                    Logger.Warn( "no such registry key {0}", regPath );
                    return;
                }

                //Example: 20140116.028
                var regex = new Regex( @"(?<date>[\d]{8})[.]\d+$" );
                // Plain ordering finds the latest date, because year-month-day digit strings sort
                // in date order.
                var dateList = key
                    .GetSubKeyNames()
                    .OrderBy( n => n )
                    .Select( k =>
                             {
                                 var match = regex.Match( k );
                                 if( match.Success )
                                 {
                                     return match.Groups[ "date" ].Value;
                                 }
                                 return null;
                             } ).Where( d => d != null ).OrderBy( n => n );

                var sigDate = dateList.LastOrDefault();
                if( string.IsNullOrEmpty( sigDate ) )
                {
                    return;
                }
                Logger.Info( "Norton Antivirus sigdate: {0}", sigDate );

                //Determine staleness, should be less than a week... assuming everybody updates on Saturday
                var daysOld = DateTime.Today.Subtract( DateTime.ParseExact( sigDate, "yyyyMMdd", CultureInfo.InvariantCulture ) ).TotalDays;
                // For example, signatures ten days old give 1 for version "2006" (10 < 15) and 0
                // for any other version (10 < 7 fails).
                var allowedDaysOld = Version == "2006" ? 15 : 7; //more days to work around Norton AV 2006, which cannot update itself
                UpToDate = ( daysOld < allowedDaysOld ? 1 : 0 );
            }
        }
    }
}
