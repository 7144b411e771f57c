/*
 * Collection of PeripheralDevice entries read from the "PNPEntity" path of the data model, with
 * each entry identified by its DeviceId.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class PeripheralDeviceList: SnapshotEntryCollection<PeripheralDevice>
    {
        public PeripheralDeviceList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["PNPEntity"];

        public override object? GetIdentifyingField(PeripheralDevice entry)
        {
            return entry.DeviceId;
        }

        /// <summary>
        /// Returns "DeviceID", which differs in case from the property DeviceId, for every entry.
        /// </summary>
        public override string GetIdentifyingFieldName(PeripheralDevice entry)
        {
            return "DeviceID";
        }
    }
}
