/*
 * Collection of LogicalDisk entries under the "LogicalDisk" path of the data model, with each
 * entry identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class LogicalDiskList: SnapshotEntryCollection<LogicalDisk>
    {
        public LogicalDiskList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["LogicalDisk"];

        /// <summary>
        /// Returns the entry's Name as the identifier, and GetIdentifyingFieldName reports the
        /// matching key "Name" for every entry.
        /// </summary>
        public override object? GetIdentifyingField(LogicalDisk entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(LogicalDisk entry)
        {
            return "Name";
        }
    }
}
