/*
 * Exposes the enclosure serial number and SMBIOS asset tag stored under the "SystemEnclosure"
 * section of a snapshot data model. Construction adds an empty dictionary for that section if it
 * is absent.
 */
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class SystemEnclosure : SnapshotEntry
    {
        public static string[] Path = new[]
                                          {
                                              "SystemEnclosure"
                                          };

        public SystemEnclosure(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("SerialNumber")]
        public string SerialNumber
        {
            // This SerialNumber sits under "SystemEnclosure", apart from Bios.SerialNumber under
            // "Bios", so in a shared model the two never overwrite each other.
            get { return GetSnapshotStringValue("SerialNumber"); }
            set { SetSnapshotValue(value, "SerialNumber"); }
        }

        [SnapshotField("SMBIOSAssetTag")]
        public string SmbiosAssetTag
        {
            get { return GetSnapshotStringValue("SMBIOSAssetTag"); }
            set { SetSnapshotValue(value, "SMBIOSAssetTag"); }
        }
    }
}
