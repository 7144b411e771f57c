/*
 * Derives freshness from the last successful-update line of a log under the common application
 * data folder, marking it current when that update is under 8 days old.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Ca : BaseAntiVirus
    {
        public Ca(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var logDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            var logPath = Path.Combine(logDir, @"CA\Consumer\CCube\ccupdateLog.txt");
            var match = new Regex("Updating has completed successfully");

            if (File.Exists(logPath))
            {
                // Reads the whole file and keeps the last matching line, so the latest entry in
                // file order wins.
                var lastMatch = File.ReadAllLines(logPath).LastOrDefault(l => match.IsMatch(l));
                if (lastMatch != null)
                {
                    // The date is the text before the phrase, with spaces, tabs, dashes, colons
                    // and brackets trimmed from both ends. DateTime.Parse throws if what remains
                    // is not a date in the current culture.
                    var sigDate = DateTime.Parse(lastMatch.Substring(0, match.Match(lastMatch).Index).Trim(' ', '\t', '-', ':', '[', ']'));

                    Logger.Info("CA sigdate: {0}", sigDate);
                    // Measured from local midnight today, so an update at 18:00 yesterday counts
                    // as -0.75 days and is treated as current.
                    var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;
                    UpToDate = daysSinceUpdate < 8 ? 1 : 0;
                    return;
                }
            }
            Logger.Warn("Failed to find CA antivirus definition date");
        }
    }
}
