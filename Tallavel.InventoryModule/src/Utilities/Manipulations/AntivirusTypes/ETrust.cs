/*
 * Reads the install folder from the registry and uses the newest adl* file's write time as the
 * signature date, with an 8-day limit.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.IO;
using System.Linq;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class ETrust : BaseAntiVirus
    {
        public ETrust(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var programPath = (string)GetRegistryKey(@"Software\ComputerAssociates\Anti-Virus\Install", "ProgramPath");
            if (!string.IsNullOrEmpty(programPath) && Directory.Exists(programPath))
            {
                var sigFile = Directory.GetFiles(programPath, "adl*").Select(f => new FileInfo(f)).OrderBy(fi => fi.LastWriteTimeUtc).LastOrDefault();
                if (sigFile != null)
                {
                    Logger.Info("eTrust sigdate: {0}", sigFile.LastWriteTimeUtc);
                    // Days are counted from local midnight today back to the file's UTC write
                    // time; under 8 gives 1.
                    var daysSinceUpdate = DateTime.Today.Subtract(sigFile.LastWriteTimeUtc).TotalDays;
                    UpToDate = daysSinceUpdate < 8 ? 1 : 0;

                    return;
                }
            }
            // Reached when the folder value, the folder itself or any adl* file is missing;
            // UpToDate stays 0.
            Logger.Warn("Failed to find ETrust antivirus definition date");
        }
    }
}
