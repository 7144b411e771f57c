/*
 * Collection of Share entries under the "Share" path of the data model, with each entry identified
 * by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class ShareList: SnapshotEntryCollection<Share>
    {
        public ShareList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The single segment "Share" is the data-model key passed to the base constructor.
        /// </summary>
        public static string[] PathToEntries = ["Share"];

        public override object? GetIdentifyingField(Share entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(Share entry)
        {
            return "Name";
        }
    }
}
