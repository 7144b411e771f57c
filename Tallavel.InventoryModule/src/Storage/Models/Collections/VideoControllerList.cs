/*
 * Collection of VideoController entries read from the "VideoController" path of the data model,
 * with each entry identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class VideoControllerList: SnapshotEntryCollection<VideoController>
    {
        public VideoControllerList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["VideoController"];

        public override object? GetIdentifyingField(VideoController entry)
        {
            return entry.Name;
        }

        /// <summary>
        /// Returns "Name" whatever the entry is, which matches the property GetIdentifyingField
        /// reads.
        /// </summary>
        public override string GetIdentifyingFieldName(VideoController entry)
        {
            return "Name";
        }
    }
}
