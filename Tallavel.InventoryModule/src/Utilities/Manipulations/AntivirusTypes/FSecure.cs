/*
 * Reads version, vendor and signature freshness from the product's registry key and program
 * folder. dbupdate.log is preferred, and header.ini is used only when that log is absent; in
 * either case the last line must hold a parsable date. Freshness uses a 4-day limit from local
 * midnight.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.IO;
using System.Linq;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class FSecure : BaseAntiVirus
    {
        public FSecure(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var key = GetRegistryKey(@"Software\Data Fellows\F-Secure\Anti-Virus", "CurrentVersionEx");
            // Whenever this registry value exists, it replaces the version built from the software
            // record, with only trailing slashes trimmed.
            if (null != key) Version = key.ToString().TrimEnd('/');
            /*
                ...\F-Secure\Anti-Virus
                Version: 7.50 260 (2237)
                CurrentVersionEx : 7.50 / 260
    
                Need to show "7.50 / 260"
             */

            if (string.IsNullOrEmpty(vendor)) Vendor = "F-Secure";

            var programFolder = (string)GetRegistryKey(@"Software\Data Fellows\F-Secure\Anti-Virus", "Path");
            if (!string.IsNullOrEmpty(programFolder) && Directory.Exists(programFolder))
            {
                var logPath = Path.Combine(programFolder, "dbupdate.log");
                var iniPath = Path.Combine(programFolder, "header.ini");

                if (File.Exists(logPath))
                {
                    // Last() throws on an empty file and DateTime.Parse throws when the last line
                    // is not a date; either exception leaves the constructor.
                    var last = File.ReadAllLines(logPath).Last();
                    var sigDate = DateTime.Parse(last);
                    Logger.Info("F-Secure Anti-Virus sigdate: {0}", sigDate);
                    var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;

                    UpToDate = daysSinceUpdate < 4 ? 1 : 0;
                    return;
                }

                // Checked only when dbupdate.log is missing, even when that log exists but is old.
                if (File.Exists(iniPath))
                {
                    var last = File.ReadAllLines(iniPath).Last();
                    var sigDate = DateTime.Parse(last);
                    Logger.Info("F-Secure Anti-Virus sigdate: {0}", sigDate);
                    var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;

                    UpToDate = daysSinceUpdate < 4 ? 1 : 0;
                    return;
                }
            }
            // Reached when the folder value or the folder is missing, or when neither file exists.
            Logger.Warn("Failed to find F-Secure antivirus definition date");
        }
    }
}
