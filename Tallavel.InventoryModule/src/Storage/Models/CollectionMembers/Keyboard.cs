/*
 * Represents one keyboard device as a SnapshotEntry. Every property is a thin accessor that pairs
 * a typed getter helper with SetSnapshotValue under one string key, and the same key is given to
 * its SnapshotField attribute.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    /// <summary>
    /// Declares no constructor of its own, so only the default one exists; Event and MemorySlot
    /// also accept a data model and path.
    /// </summary>
    public class Keyboard : SnapshotEntry
    {
        [SnapshotField("Caption")]
        public string Caption
        {
            get => GetSnapshotStringValue("Caption");
            set => SetSnapshotValue(value, "Caption");
        }

        [SnapshotField("Description")]
        public string Description
        {
            get => GetSnapshotStringValue("Description");
            set => SetSnapshotValue(value, "Description");
        }

        [SnapshotField("DeviceID")]
        public string DeviceId
        {
            get => GetSnapshotStringValue("DeviceID");
            set => SetSnapshotValue(value, "DeviceID");
        }

        [SnapshotField("Layout")]
        public string Layout
        {
            get => GetSnapshotStringValue("Layout");
            set => SetSnapshotValue(value, "Layout");
        }

        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("NumberOfFunctionKeys")]
        public ushort? NumberOfFunctionKeys
        {
            // Read through the unsigned 16-bit helper, so the value is a nullable ushort in the
            // range 0 to 65535.
            get => GetSnapshotUShortValue("NumberOfFunctionKeys");
            set => SetSnapshotValue(value, "NumberOfFunctionKeys");
        }

        [SnapshotField("Status")]
        public string Status
        {
            get => GetSnapshotStringValue("Status");
            set => SetSnapshotValue(value, "Status");
        }
    }
}
