/*
 * Collection of NetworkInterfaceEntry items read from the "NetworkAdapterConfiguration" path of
 * the data model, with each entry identified by its ServiceName.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class NetworkInterfaceList: SnapshotEntryCollection<NetworkInterfaceEntry>
    {
        public NetworkInterfaceList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The single segment names the data-model key holding the adapter entries, and it shares
        /// no wording with the class name NetworkInterfaceList.
        /// </summary>
        public static string[] PathToEntries = ["NetworkAdapterConfiguration"];

        public override object? GetIdentifyingField(NetworkInterfaceEntry entry)
        {
            return entry.ServiceName;
        }

        public override string GetIdentifyingFieldName(NetworkInterfaceEntry entry)
        {
            return "ServiceName";
        }
    }
}
