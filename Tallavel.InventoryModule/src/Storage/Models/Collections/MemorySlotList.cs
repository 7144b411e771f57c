/*
 * Collection of MemorySlot entries read from the "PhysicalMemory" path of the data model, with
 * each entry identified by its UniqueIdentifier.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class MemorySlotList: SnapshotEntryCollection<MemorySlot>
    {
        public MemorySlotList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The path segment is "PhysicalMemory", not the class name MemorySlot, so the stored key
        /// and the type name differ.
        /// </summary>
        public static string[] PathToEntries = ["PhysicalMemory"];

        public override object? GetIdentifyingField(MemorySlot entry)
        {
            return entry.UniqueIdentifier;
        }

        public override string GetIdentifyingFieldName(MemorySlot entry)
        {
            return "UniqueIdentifier";
        }
    }
}
