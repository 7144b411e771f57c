/*
 * Exposes the "Bios" section of a snapshot data model as typed properties. The constructor passes
 * Path to SnapshotEntry, which adds an empty "Bios" dictionary to the shared model if it is
 * missing. Each getter then reads a key inside that dictionary, and each setter writes one and
 * marks the entry as holding data. The SnapshotField keys are the ones that Serialize, GetDiff and
 * Equals walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class Bios : SnapshotEntry
    {
        public static string[] Path = new[]
                                          {
                                              "Bios"
                                          };

        public Bios(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("Name")]
        public string Name
        {
            get { return GetSnapshotStringValue("Name"); }
            set { SetSnapshotValue(value, "Name"); }
        }

        [SnapshotField("Version")]
        public string Version
        {
            get { return GetSnapshotStringValue("Version"); }
            set { SetSnapshotValue(value, "Version"); }
        }

        [SnapshotField("InstallDate")]
        public DateTime? InstallDate
        {
            // Both dates pass null as the format argument, which leaves the parsing rules to
            // SafeParseDateTime.
            get { return GetSnapshotDateTimeValue(null, "InstallDate"); }
            set { SetSnapshotValue(value, "InstallDate"); }
        }

        [SnapshotField("ReleaseDate")]
        public DateTime? ReleaseDate
        {
            get { return GetSnapshotDateTimeValue(null, "ReleaseDate"); }
            set { SetSnapshotValue(value, "ReleaseDate"); }
        }

        [SnapshotField("SMBIOSBIOSVersion")]
        public string SmbiosbiosVersion
        {
            get { return GetSnapshotStringValue("SMBIOSBIOSVersion"); }
            set { SetSnapshotValue(value, "SMBIOSBIOSVersion"); }
        }

        [SnapshotField("SerialNumber")]
        public string SerialNumber
        {
            get { return GetSnapshotStringValue("SerialNumber"); }
            set { SetSnapshotValue(value, "SerialNumber"); }
        }
    }
}
