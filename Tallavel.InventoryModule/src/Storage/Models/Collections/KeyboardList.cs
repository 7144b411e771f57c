/*
 * Collection of Keyboard entries kept under the "Keyboard" path of the data model, with each entry
 * identified by its DeviceId.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class KeyboardList: SnapshotEntryCollection<Keyboard>
    {
        /// <summary>
        /// Passes the shared static PathToEntries array to the base, so every KeyboardList instance
        /// uses the same "Keyboard" path.
        /// </summary>
        public KeyboardList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Keyboard"];

        public override object? GetIdentifyingField(Keyboard entry)
        {
            return entry.DeviceId;
        }

        public override string GetIdentifyingFieldName(Keyboard entry)
        {
            return "DeviceID";
        }
    }
}
