/*
 * Locates avp.klb through a registry folder value, collects every comma-prefixed dd/dd/dddd date
 * in it and uses the latest as the signature date, marking it current under 8 days.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class KasperskyP : BaseAntiVirus
    {
        public KasperskyP(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var logPath = (string)GetRegistryKey(@"Software\KasperskyLab\Components\100", "Folder");
            if (!string.IsNullOrEmpty(logPath) && Directory.Exists(logPath))
            {
                var logFile = Path.Combine(logPath, "avp.klb");
                if (File.Exists(logFile))
                {
                    var dates = new List<DateTime>();
                    var dateMatch = new Regex(@",(\d\d\/\d\d\/\d\d\d\d)");
                    foreach (var line in File.ReadAllLines(logFile))
                    {
                        var match = dateMatch.Match(line);
                        if (match.Success)
                        {
                            // Parsed with the current culture; a matched string that is not a
                            // valid date, such as one with 13 as the month, throws.
                            dates.Add(DateTime.Parse(match.Groups[1].Value));
                        }
                    }

                    if (dates.Any())
                    {
                        // Sorting first means the latest date wins, wherever it sits in the file.
                        var sigDate = dates.OrderBy(d => d).Last();
                        Logger.Info("Kaspersky Anti-Virus Personal sigdate: {0}", sigDate);
                        var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;

                        UpToDate = daysSinceUpdate < 8 ? 1 : 0;
                        return;
                    }
                }
            }
            // Also reached when the file exists but holds no matching date.
            Logger.Warn("No avp.klb file for Kaspersky Personal");
        }
    }
}
