/*
 * Judges signature freshness from one of two registry values, with a 4-day limit. A LastUpdate
 * value is parsed as a date when present. Only when that value is absent does the code fall back
 * to ScannerVersion, whose parenthesised digits are read as a yyyyMMdd date. Each failure path
 * logs a warning and leaves UpToDate at 0.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Eset : BaseAntiVirus
    {
        public Eset(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var lastUpdate = GetRegistryKey(@"Software\ESET\ESET Security\CurrentVersion\Plugins\01000400\Settings", "LastUpdate");

            if (lastUpdate != null)
            {
                // An unparsable LastUpdate does not fall back to ScannerVersion; it only logs a
                // warning.
                if (DateTime.TryParse(lastUpdate.ToString(), out var lastUpdateDate))
                {
                    var daysSinceUpdate = DateTime.Today.Subtract(lastUpdateDate).TotalDays;
                    UpToDate = daysSinceUpdate < 4 ? 1 : 0;

                    Logger.Debug("Eset last update was {0} -> up_to_date = {1}", daysSinceUpdate, UpToDate);
                }
                else
                {
                    Logger.Warn("Failed to parse Eset last update");
                }
            }
            else
            {
                var scannerVersion = GetRegistryKey(@"Software\ESET\ESET Security\CurrentVersion\Info", "ScannerVersion");
                if (scannerVersion != null)
                {
                    var scannerVersionText = scannerVersion.ToString();
                    // Captures the first parenthesised run of digits in the scanner version text.
                    var versionDateMatch = Regex.Match(scannerVersionText, @"\((\d+)\)");
                    if (versionDateMatch.Success)
                    {
                        // ParseExact needs exactly eight digits forming a valid yyyyMMdd date. Any
                        // other digit run throws here instead of reaching the warning branch.
                        var definitionDate = DateTime.ParseExact(versionDateMatch.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture);
                        var daysSinceUpdate = DateTime.Today.Subtract(definitionDate).TotalDays;
                        // Counted from local midnight: a date 3 days back gives 3.0 and sets 1,
                        // while 4 days back sets 0.
                        UpToDate = daysSinceUpdate < 4 ? 1 : 0;

                        Logger.Debug("Eset last update was {0} -> up_to_date = {1}", daysSinceUpdate, UpToDate);
                    }
                    else
                    {
                        Logger.Warn("Eset ScannerVersion does not match");
                    }
                }
                else
                {
                    Logger.Warn("Failed to find Eset antivirus definition date");
                }
            }
        }
    }
}
