/*
 * Collection of Service entries kept under the "Service" path of the data model, with each entry
 * identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class ServiceList: SnapshotEntryCollection<Service>
    {
        public ServiceList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Service"];

        public override object? GetIdentifyingField(Service entry)
        {
            return entry.Name;
        }

        /// <summary>
        /// Returns the fixed key "Name", which matches the property GetIdentifyingField reads.
        /// </summary>
        public override string GetIdentifyingFieldName(Service entry)
        {
            return "Name";
        }
    }
}
