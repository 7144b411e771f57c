/*
 * Describes one installed update as a SnapshotEntry whose four properties each read and write a
 * snapshot value under the same key that their SnapshotField attribute names.
 */
using System;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Hotfix : SnapshotEntry
    {
        [SnapshotField("HotFixID")]
        public string HotFixId
        {
            get => GetSnapshotStringValue("HotFixID");
            set => SetSnapshotValue(value, "HotFixID");
        }

        [SnapshotField("InstalledOn")]
        public DateTime? InstalledOn
        {
            // Passes null for the format list, whereas Product passes an explicit pattern for its
            // install date.
            get => GetSnapshotDateTimeValue(null, "InstalledOn");
            set => SetSnapshotValue(value, "InstalledOn");
        }

        [SnapshotField("InstalledBy")]
        public string InstalledBy
        {
            get => GetSnapshotStringValue("InstalledBy");
            set => SetSnapshotValue(value, "InstalledBy");
        }

        [SnapshotField("ServicePackInEffect")]
        public string ServicePackInEffect
        {
            get => GetSnapshotStringValue("ServicePackInEffect");
            set => SetSnapshotValue(value, "ServicePackInEffect");
        }
    }
}
