/*
 * Pairs a media serial number with its tag as a SnapshotEntry, keeping both as plain strings under
 * their own keys.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    /// <summary>
    /// Defines no Id method and no constructor of its own.
    /// </summary>
    public class PhysicalMedia : SnapshotEntry
    {
        [SnapshotField("SerialNumber")]
        public string SerialNumber
        {
            get => GetSnapshotStringValue("SerialNumber");
            set => SetSnapshotValue(value, "SerialNumber");
        }

        [SnapshotField("Tag")]
        public string Tag
        {
            get => GetSnapshotStringValue("Tag");
            set => SetSnapshotValue(value, "Tag");
        }
    }
}
