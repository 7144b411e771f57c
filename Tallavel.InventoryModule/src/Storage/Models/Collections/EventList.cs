/*
 * Collection of Event entries found under the "WindowsEvents" path of the data model, with each
 * entry identified by its Index.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class EventList: SnapshotEntryCollection<Event>
    {
        public EventList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The single segment "WindowsEvents" is the data-model key that holds these entries, and
        /// it differs from the entry type name Event.
        /// </summary>
        public static string[] PathToEntries = ["WindowsEvents"];

        public override object? GetIdentifyingField(Event entry)
        {
            return entry.Index;
        }

        public override string GetIdentifyingFieldName(Event entry)
        {
            return "Index";
        }
    }
}
