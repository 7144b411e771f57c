/*
 * Collection of NetworkUser entries read from the "NetworkLoginProfile" path of the data model,
 * with each entry identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class NetworkUserList: SnapshotEntryCollection<NetworkUser>
    {
        public NetworkUserList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The path segment is "NetworkLoginProfile" rather than the entry type name NetworkUser.
        /// </summary>
        public static string[] PathToEntries = ["NetworkLoginProfile"];

        public override object? GetIdentifyingField(NetworkUser entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(NetworkUser entry)
        {
            return "Name";
        }
    }
}
