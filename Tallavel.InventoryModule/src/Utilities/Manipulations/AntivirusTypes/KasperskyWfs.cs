/*
 * Reads a fixed XML file under the software record's install location and uses the first
 * eight-digit run in it as the signature date, with a 4-day limit.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using Tallavel.InventoryModule.Storage.Models.CollectionMembers;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class KasperskyWfs : BaseAntiVirus
    {
        /// <summary>
        /// Unanchored, so it also matches the first eight digits inside a longer run of digits; the
        /// groups split them 2, 2 and 4.
        /// </summary>
        private static readonly Regex _dateRegex = new Regex(@"(\d\d)(\d\d)(\d\d\d\d)", RegexOptions.Compiled);

        public KasperskyWfs(Software softwareEntry, string name, string vendor, string version)
            : base(softwareEntry, name, vendor, version)
        {
            // Built by plain concatenation, so a null InstallLocation gives a path that starts
            // with a backslash.
            var signatureDefinitionFile = softwareEntry.InstallLocation + @"\CommonAppData\Kaspersky Lab\KAV for File Servers\5.0\master.xml";

            if (File.Exists(signatureDefinitionFile))
            {
                var lines = File.ReadAllLines(signatureDefinitionFile);
                foreach (var line in lines)
                {
                    var match = _dateRegex.Match(line);
                    if (match.Success)
                    {
                        // Rebuilt as aa/bb/cccc and parsed with the current culture. The first
                        // matching line decides, and later lines are not read.
                        var sigDate = DateTime.Parse($"{match.Groups[1]}/{match.Groups[2]}/{match.Groups[3]}");
                        Logger.Info("Kaspersky Anti-Virus sigdate: {0}", sigDate);
                        var daysSinceUpdate = DateTime.Today.Subtract(sigDate).TotalDays;

                        UpToDate = daysSinceUpdate < 4 ? 1 : 0;
                        return;
                    }
                }
            }
            Logger.Warn("Failed to find Kaspersky Windows File Servers AntiVirus definition");
        }
    }
}
