/*
 * Holds a product name and its key as a SnapshotEntry, with Id derived from the name's hash.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class SoftwareLicense : SnapshotEntry
    {
        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("ProductKey")]
        public string ProductKey
        {
            get => GetSnapshotStringValue("ProductKey");
            set => SetSnapshotValue(value, "ProductKey");
        }

        /// <summary>
        /// A null Name throws NullReferenceException, and equal names give equal Ids.
        /// </summary>
        public int Id()
        {
            return Name.GetHashCode();
        }
    }
}
