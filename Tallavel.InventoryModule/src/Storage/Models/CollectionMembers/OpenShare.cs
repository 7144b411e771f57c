/*
 * Holds one shared-resource entry as a SnapshotEntry with five string properties. None of them is
 * typed or interpreted; each getter and setter simply uses the key that its SnapshotField
 * attribute names.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    /// <summary>
    /// Has no Id method, so unlike NetworkUser or Product it offers no name-based integer key.
    /// </summary>
    public class OpenShare : SnapshotEntry
    {
        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("ResourceType")]
        public string ResourceType
        {
            get => GetSnapshotStringValue("ResourceType");
            set => SetSnapshotValue(value, "ResourceType");
        }

        [SnapshotField("UserName")]
        public string UserName
        {
            get => GetSnapshotStringValue("UserName");
            set => SetSnapshotValue(value, "UserName");
        }

        [SnapshotField("RemotePath")]
        public string RemotePath
        {
            get => GetSnapshotStringValue("RemotePath");
            set => SetSnapshotValue(value, "RemotePath");
        }

        [SnapshotField("Status")]
        public string Status
        {
            get => GetSnapshotStringValue("Status");
            set => SetSnapshotValue(value, "Status");
        }
    }
}
