/*
 * Collection of Software entries under the "Software" path of the data model, identified by
 * DisplayName when it is present and by Name otherwise.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class SoftwareList: SnapshotEntryCollection<Software>
    {
        public SoftwareList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Software"];

        /// <summary>
        /// Falls back on null only. With DisplayName null and Name "x" this yields "x", and
        /// GetIdentifyingFieldName makes the same null test and returns "Name".
        /// </summary>
        public override object? GetIdentifyingField(Software entry)
        {
            return entry.DisplayName ?? entry.Name;
        }

        public override string GetIdentifyingFieldName(Software entry)
        {
            return entry.DisplayName == null ? "Name" : "DisplayName";
        }
    }
}
