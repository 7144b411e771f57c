/*
 * Desktop monitor entry in a snapshot whose properties map to snapshot keys through their
 * SnapshotField attributes. Id hashes the PNPDeviceID value.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class DesktopMonitor: SnapshotEntry
    {
        #region SnapshotFields
        [SnapshotField("Name")]
        public string? Name { get => GetSnapshotStringValue("Name"); set => SetSnapshotValue(value, "Name"); }

        [SnapshotField("MonitorType")]
        public string? MonitorType { get => GetSnapshotStringValue("MonitorType"); set => SetSnapshotValue(value, "MonitorType"); }

        /// <summary>
        /// The property is spelled PnpDeviceId, but the attribute, getter and setter all use the
        /// key "PNPDeviceID". Changing one of these three strings alone would make them disagree.
        /// </summary>
        [SnapshotField("PNPDeviceID")]
        public string? PnpDeviceId { get => GetSnapshotStringValue("PNPDeviceID"); set => SetSnapshotValue(value, "PNPDeviceID"); }

        /// <summary>
        /// Screen height and width are read as uint through GetSnapshotUIntValue, so neither can
        /// hold a negative value.
        /// </summary>
        [SnapshotField("ScreenHeight")]
        public uint? ScreenHeight { get => GetSnapshotUIntValue("ScreenHeight"); set => SetSnapshotValue(value, "ScreenHeight"); }

        [SnapshotField("ScreenWidth")]
        public uint? ScreenWidth { get => GetSnapshotUIntValue("ScreenWidth"); set => SetSnapshotValue(value, "ScreenWidth"); }
        #endregion

        public int Id()
        {
            return PnpDeviceId!.GetHashCode();
        }
    }
}
