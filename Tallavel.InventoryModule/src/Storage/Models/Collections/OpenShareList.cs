/*
 * Collection of OpenShare entries under the "OpenShare" path of the data model, with each entry
 * identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class OpenShareList: SnapshotEntryCollection<OpenShare>
    {
        public OpenShareList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["OpenShare"];

        public override object? GetIdentifyingField(OpenShare entry)
        {
            return entry.Name;
        }

        /// <summary>
        /// Returns "Name" whatever the entry is, which matches the property GetIdentifyingField
        /// reads.
        /// </summary>
        public override string GetIdentifyingFieldName(OpenShare entry)
        {
            return "Name";
        }
    }
}
