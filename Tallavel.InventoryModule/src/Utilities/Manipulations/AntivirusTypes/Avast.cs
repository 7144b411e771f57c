/*
 * Reads the product's install folder from the Windows registry and judges freshness from the
 * newest signature file's write time, setting UpToDate to 1 when it is under 60 days old.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.IO;
using System.Linq;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Avast : BaseAntiVirus
    {
        public Avast(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            if (string.IsNullOrEmpty(vendor)) Vendor = "avast!";

            var programPath = (string)GetRegistryKey(@"Software\ALWIL Software\Avast\4.0", "Avast4ProgramFolder");
            // The Setup subfolder must exist before the folder is scanned; otherwise control falls
            // through to the warning and UpToDate stays 0.
            if (!string.IsNullOrEmpty(programPath) && Directory.Exists(programPath + @"\Setup"))
            {
                // Picks the newest vps* file by UTC write time; e.g. a file 59.9 days old gives 1,
                // and one 60.0 days old gives 0.
                var sigFile = Directory.GetFiles(programPath, "vps*").Select(f => new FileInfo(f)).OrderBy(fi => fi.LastWriteTimeUtc).LastOrDefault();
                if (sigFile != null)
                {
                    Logger.Info("Avast 4 signature date: {0}", sigFile.LastWriteTimeUtc);
                    var daysSinceUpdate = DateTime.UtcNow.Subtract(sigFile.LastWriteTimeUtc).TotalDays;
                    UpToDate = daysSinceUpdate < 60 ? 1 : 0;
                    return;
                }
            }

            Logger.Warn("Failed to find Avast 4 definitions");
        }
    }
}
