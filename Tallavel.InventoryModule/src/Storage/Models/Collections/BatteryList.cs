/*
 * Collection of Battery entries stored under the "Battery" path of the data model, with each entry
 * identified by its DeviceId value.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class BatteryList: SnapshotEntryCollection<Battery>
    {
        public BatteryList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Battery"];

        public override object? GetIdentifyingField(Battery entry)
        {
            return entry.DeviceId;
        }

        /// <summary>
        /// Returns "DeviceID", which differs in case from the property DeviceId, and returns it
        /// unchanged for every entry.
        /// </summary>
        public override string GetIdentifyingFieldName(Battery entry)
        {
            return "DeviceID";
        }
    }
}
