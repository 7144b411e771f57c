/*
 * Models one logical disk or partition as a SnapshotEntry, mixing text fields with 64-bit unsigned
 * sizes and offsets, a disk index and a boot flag, all stored under string keys in the snapshot.
 * Id reduces the Name to an integer hash.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class LogicalDisk : SnapshotEntry
    {
        [SnapshotField("Description")]
        public string Description
        {
            get => GetSnapshotStringValue("Description");
            set => SetSnapshotValue(value, "Description");
        }

        public int? DriveType
        {
            get => GetSnapshotIntValue("DriveType");
            set => SetSnapshotValue(value, "DriveType");
        }

        [SnapshotField("FileSystem")]
        public string FileSystem
        {
            get => GetSnapshotStringValue("FileSystem");
            set => SetSnapshotValue(value, "FileSystem");
        }

        [SnapshotField("FreeSpace")]
        public ulong? FreeSpace
        {
            // FreeSpace, Size and StartingOffset use the unsigned 64-bit helper, so byte values
            // far beyond int or uint range, such as several terabytes, fit.
            get => GetSnapshotULongValue("FreeSpace");
            set => SetSnapshotValue(value, "FreeSpace");
        }

        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("Size")]
        public ulong? Size
        {
            get => GetSnapshotULongValue("Size");
            set => SetSnapshotValue(value, "Size");
        }

        [SnapshotField("DiskIndex")]
        public int? DiskIndex
        {
            get => GetSnapshotIntValue("DiskIndex");
            set => SetSnapshotValue(value, "DiskIndex");
        }

        [SnapshotField("StartingOffset")]
        public ulong? StartingOffset
        {
            get => GetSnapshotULongValue("StartingOffset");
            set => SetSnapshotValue(value, "StartingOffset");
        }

        [SnapshotField("BootPartition")]
        public bool? BootPartition
        {
            get => GetSnapshotBoolValue("BootPartition");
            set => SetSnapshotValue(value, "BootPartition");
        }

        /// <summary>
        /// Returns the string hash of Name. Two disks with equal names get equal Ids, different
        /// names can still collide, and a null Name throws NullReferenceException.
        /// </summary>
        public int Id()
        {
            return Name.GetHashCode();
        }
    }
}
