/*
 * Sets vendor and freshness from two registry values and the write time of a fixed signature file,
 * using a 42-day limit.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.IO;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Avast32 : BaseAntiVirus
    {
        public Avast32(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            var tmp = GetRegistryKey(@"Software\ALWIL Software\Avast32", "Version");
            // With no Version value, the vendor from the base constructor is kept and UpToDate
            // stays 0.
            if (tmp == null) return;

            Vendor = string.IsNullOrEmpty(vendor) ? "avast!" : vendor;

            tmp = GetRegistryKey(@"Software\ALWIL Software\Avast32", "ROPath");
            if (tmp == null) return;

            var file = new FileInfo(Path.Combine(tmp.ToString(), "AVAST32.VPS"));
            // Each missing step returns silently, without logging a warning.
            if (!file.Exists) return;

            var signatureDate = file.LastWriteTimeUtc;
            Logger.Info("avast32 sigdate: {0}", signatureDate);

            var daysSinceUpdate = DateTime.UtcNow.Subtract(signatureDate).TotalDays;

            UpToDate = daysSinceUpdate < 42 ? 1 : 0;
        }
    }
}
