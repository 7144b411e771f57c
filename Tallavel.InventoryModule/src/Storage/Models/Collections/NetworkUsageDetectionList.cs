/*
 * Collection of NetworkUsageDetection entries under the "NetworkUsageDetections" path of the data
 * model, with each entry identified by its Id value.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class NetworkUsageDetectionList: SnapshotEntryCollection<NetworkUsageDetection>
    {
        public NetworkUsageDetectionList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["NetworkUsageDetections"];

        public override object? GetIdentifyingField(NetworkUsageDetection entry)
        {
            return entry.Id;
        }

        /// <summary>
        /// Returns "ID" in upper case, although the property GetIdentifyingField reads is spelled
        /// Id. The same name is returned for every entry.
        /// </summary>
        public override string GetIdentifyingFieldName(NetworkUsageDetection entry)
        {
            return "ID";
        }
    }
}
