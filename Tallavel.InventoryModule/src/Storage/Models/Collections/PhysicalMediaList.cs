/*
 * Collection of PhysicalMedia entries under the "PhysicalMedia" path of the data model, with each
 * entry identified by its SerialNumber.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class PhysicalMediaList: SnapshotEntryCollection<PhysicalMedia>
    {
        public PhysicalMediaList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["PhysicalMedia"];

        public override object? GetIdentifyingField(PhysicalMedia entry)
        {
            return entry.SerialNumber;
        }

        /// <summary>
        /// Returns "SerialNumber", the same spelling as the property GetIdentifyingField reads, for
        /// every entry.
        /// </summary>
        public override string GetIdentifyingFieldName(PhysicalMedia entry)
        {
            return "SerialNumber";
        }
    }
}
