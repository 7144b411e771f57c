/*
 * Collection of Hotfix entries under the "Hotfix" path of the data model, with each entry
 * identified by its HotFixId value.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class HotfixList: SnapshotEntryCollection<Hotfix>
    {
        public HotfixList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Hotfix"];

        public override object? GetIdentifyingField(Hotfix entry)
        {
            return entry.HotFixId;
        }

        /// <summary>
        /// Returns "HotFixID", whose final letters are upper case unlike the property HotFixId. The
        /// same string is returned for every entry.
        /// </summary>
        public override string GetIdentifyingFieldName(Hotfix entry)
        {
            return "HotFixID";
        }
    }
}
