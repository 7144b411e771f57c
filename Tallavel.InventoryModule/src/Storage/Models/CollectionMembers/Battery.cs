using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Battery : SnapshotEntry
    {
        [SnapshotField("Caption")]
        public string Caption
        {
            get => GetSnapshotStringValue("Caption");
            set => SetSnapshotValue(value, "Caption");
        }

        [SnapshotField("DeviceID")]
        public string DeviceId
        {
            get => GetSnapshotStringValue("DeviceID");
            set => SetSnapshotValue(value, "DeviceID");
        }

        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        public int Id()
        {
            return DeviceId.GetHashCode();
        }
    }
}
