/*
 * Finds an update log through two registry values and takes the last date in it as the signature
 * date, with a 2-day limit.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Kaspersky : BaseAntiVirus
    {
        public Kaspersky(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            // DataRoot is read from the first key and, only if that value is missing, from the
            // second. UpdateRoot below is read from the first key only.
            var datPath = (string)GetRegistryKey(@"Software\KasperskyLab\AVP6\environment", "DataRoot") ??
                          (string)GetRegistryKey(@"Software\KasperskyLab\AVP80\environment", "DataRoot");
            if (!string.IsNullOrEmpty(datPath))
            {
                var subPath = (string)GetRegistryKey(@"Software\KasperskyLab\AVP6\environment", "UpdateRoot");
                if (!string.IsNullOrEmpty(subPath))
                {
                    // Keeps only the last ten characters of UpdateRoot and treats them as a file
                    // name under DataRoot's Data folder; a value shorter than ten characters makes
                    // Substring throw.
                    subPath = subPath.Substring(subPath.Length - 10);
                    var logFile = Path.Combine(datPath, @"Data\" + subPath);

                    if (File.Exists(logFile))
                    {
                        var dates = new List<DateTime>();
                        // Captures a dd/dd/dddd date right after a comma; DateTime.Parse takes the
                        // day and month order from the current culture.
                        var dateMatch = new Regex(@",(\d\d\/\d\d\/\d\d\d\d)");

                        foreach (var line in File.ReadAllLines(logFile))
                        {
                            var match = dateMatch.Match(line);
                            if (match.Success)
                            {
                                dates.Add(DateTime.Parse(match.Groups[1].Value));
                            }
                        }

                        if (dates.Any())
                        {
                            // Takes the last match in file order, not the latest date; the
                            // personal variant sorts the dates first.
                            var sigDate = dates.Last();
                            Logger.Info("Kaspersky Anti-Virus sigdate: {0}", sigDate);
                            var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;

                            UpToDate = daysSinceUpdate < 2 ? 1 : 0;
                            return;
                        }
                    }
                }
            }
            // Any missing value, missing file or absence of dates leads here, and UpToDate stays
            // 0.
            Logger.Warn("Failed to find Kaspersky AntiVirus definition");
        }
    }
}
