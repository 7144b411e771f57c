/*
 * Collection of PhysicalDisk entries under the "DiskDrive" path of the data model, with each entry
 * identified by its Index rather than by a name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class PhysicalDiskList: SnapshotEntryCollection<PhysicalDisk>
    {
        public PhysicalDiskList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The single path segment is "DiskDrive", not the class name PhysicalDisk.
        /// </summary>
        public static string[] PathToEntries = ["DiskDrive"];

        public override object? GetIdentifyingField(PhysicalDisk entry)
        {
            return entry.Index;
        }

        public override string GetIdentifyingFieldName(PhysicalDisk entry)
        {
            return "Index";
        }
    }
}
