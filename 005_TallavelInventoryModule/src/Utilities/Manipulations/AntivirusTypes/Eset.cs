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
            var lu = GetRegistryKey(@"Software\ESET\ESET Security\CurrentVersion\Plugins\01000400\Settings", "LastUpdate");

            if (lu != null)
            {
                if (DateTime.TryParse(lu.ToString(), out var lud))
                {
                    var daysSinceUpdate = DateTime.Today.Subtract(lud).TotalDays;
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
                var sv = GetRegistryKey(@"Software\ESET\ESET Security\CurrentVersion\Info", "ScannerVersion");
                if (sv != null)
                {
                    var svs = sv.ToString();
                    var svm = Regex.Match(svs, @"\((\d+)\)");
                    if (svm.Success)
                    {
                        var dfd = DateTime.ParseExact(svm.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture);
                        var daysSinceUpdate = DateTime.Today.Subtract(dfd).TotalDays;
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
