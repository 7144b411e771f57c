/*
 * Collection of DesktopMonitor entries under the "DesktopMonitor" path, identified by PnpDeviceId,
 * the same value that DesktopMonitor.Id hashes.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class DesktopMonitorList: SnapshotEntryCollection<DesktopMonitor>
    {
        public DesktopMonitorList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["DesktopMonitor"];

        public override object? GetIdentifyingField(DesktopMonitor entry)
        {
            return entry.PnpDeviceId;
        }

        /// <summary>
        /// Returns "PNPDeviceID", which matches the SnapshotField key on DesktopMonitor.PnpDeviceId
        /// rather than the property name.
        /// </summary>
        public override string GetIdentifyingFieldName(DesktopMonitor entry)
        {
            return "PNPDeviceID";
        }
    }
}
