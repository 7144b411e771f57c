/*
 * Collection of Stat key/value entries under the "Stats" path of the data model, with each entry
 * identified by its Key.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class StatList: SnapshotEntryCollection<Stat>
    {
        public StatList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Stats"];

        /// <summary>
        /// Identifies a Stat by its Key alone, so its Value plays no part in telling entries apart.
        /// </summary>
        public override object? GetIdentifyingField(Stat entry)
        {
            return entry.Key;
        }

        public override string GetIdentifyingFieldName(Stat entry)
        {
            return "Key";
        }
    }
}
