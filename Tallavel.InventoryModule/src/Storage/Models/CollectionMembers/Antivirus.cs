/*
 * Antivirus entry in a snapshot that exposes six nullable values. Each property reads and writes
 * the key named in its SnapshotField attribute through the typed helpers it inherits from
 * SnapshotEntry. Id is derived from DisplayName.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Antivirus: SnapshotEntry
    {
        #region SnapshotFields
        [SnapshotField("DisplayName")]
        public string? DisplayName { get => GetSnapshotStringValue("DisplayName"); set => SetSnapshotValue(value, "DisplayName"); }

        [SnapshotField("PathToSignedProductExe")]
        public string? PathToSignedProductExe { get => GetSnapshotStringValue("PathToSignedProductExe"); set => SetSnapshotValue(value, "PathToSignedProductExe"); }

        /// <summary>
        /// ProductState is read as an int through GetSnapshotIntValue, and its individual bits are
        /// not interpreted here.
        /// </summary>
        [SnapshotField("ProductState")]
        public int? ProductState { get => GetSnapshotIntValue("ProductState"); set => SetSnapshotValue(value, "ProductState"); }

        [SnapshotField("UpToDate")]
        public bool? UpToDate { get => GetSnapshotBoolValue("UpToDate"); set => SetSnapshotValue(value, "UpToDate"); }

        [SnapshotField("Vendor")]
        public string? Vendor { get => GetSnapshotStringValue("Vendor"); set => SetSnapshotValue(value, "Vendor"); }

        [SnapshotField("Version")]
        public string? Version { get => GetSnapshotStringValue("Version"); set => SetSnapshotValue(value, "Version"); }
        #endregion

        /// <summary>
        /// Hashes DisplayName, so entries with equal names share an id and distinct names can still
        /// collide. The ! only silences the compiler, so a null DisplayName throws
        /// NullReferenceException.
        /// </summary>
        public int Id()
        {
            return DisplayName!.GetHashCode();
        }
    }
}
