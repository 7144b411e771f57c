/*
 * Single operating system entry in a snapshot, bound to the "OperatingSystem" path of a data
 * model. It exposes nullable string, int and DateTime values, and each is read and written under a
 * fixed key through the SnapshotEntry helpers.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class OperatingSystem : SnapshotEntry
    {
        /// <summary>
        /// Binds to the given data model at the static Path, which is initialized before this
        /// constructor runs.
        /// </summary>
        public OperatingSystem(IDictionary<string, object> dataModel): base(dataModel, Path) { }
        #region SnapshotFields
        [SnapshotField("Caption")]
        public string? Caption { get => GetSnapshotStringValue("Caption"); set => SetSnapshotValue(value, "Caption"); }

        [SnapshotField("Description")]
        public string? Description { get => GetSnapshotStringValue("Description"); set => SetSnapshotValue(value, "Description"); }

        /// <summary>
        /// InstallDate passes null as its format list, while LastBootUpTime below supplies an
        /// explicit one, so the two dates reach the getter with different arguments.
        /// </summary>
        [SnapshotField("InstallDate")]
        public DateTime? InstallDate { get => GetSnapshotDateTimeValue(null, "InstallDate"); set => SetSnapshotValue(value, "InstallDate"); }

        /// <summary>
        /// The format expects a two-digit month and day and a four-digit year separated by slashes.
        /// A 12-hour time with colons and an AM/PM designator follows.
        /// </summary>
        [SnapshotField("LastBootUpTime")]
        public DateTime? LastBootUpTime { get => GetSnapshotDateTimeValue(new string[] { "MM/dd/yyyy hh:mm:ss tt" }, "LastBootUpTime"); set => SetSnapshotValue(value, "LastBootUpTime"); }

        [SnapshotField("Name")]
        public string? Name { get => GetSnapshotStringValue("Name"); set => SetSnapshotValue(value, "Name"); }

        [SnapshotField("NumberOfLicensedUsers")]
        public int? NumberOfLicensedUsers { get => GetSnapshotIntValue("NumberOfLicensedUsers"); set => SetSnapshotValue(value, "NumberOfLicensedUsers"); }

        [SnapshotField("ProductKey")]
        public string? ProductKey { get => GetSnapshotStringValue("ProductKey"); set => SetSnapshotValue(value, "ProductKey"); }

        [SnapshotField("RegisteredUser")]
        public string? RegisteredUser { get => GetSnapshotStringValue("RegisteredUser"); set => SetSnapshotValue(value, "RegisteredUser"); }

        [SnapshotField("SerialNumber")]
        public string? SerialNumber { get => GetSnapshotStringValue("SerialNumber"); set => SetSnapshotValue(value, "SerialNumber"); }

        [SnapshotField("ServicePackMajorVersion")]
        public int? ServicePackMajorVersion { get => GetSnapshotIntValue("ServicePackMajorVersion"); set => SetSnapshotValue(value, "ServicePackMajorVersion"); }

        [SnapshotField("ServicePackMinorVersion")]
        public int? ServicePackMinorVersion { get => GetSnapshotIntValue("ServicePackMinorVersion"); set => SetSnapshotValue(value, "ServicePackMinorVersion"); }

        /// <summary>
        /// Unlike the properties above this one is not detected from the scan output.
        /// </summary>
        public string? ServicePack { get => GetSnapshotStringValue("ServicePack"); set => SetSnapshotValue(value, "ServicePack"); }

        /// <summary>
        /// Version follows the key-per-property pattern. ServicePack above also stores under its
        /// own key, "ServicePack", but has no SnapshotField attribute.
        /// </summary>
        [SnapshotField("Version")]
        public string? Version { get => GetSnapshotStringValue("Version"); set => SetSnapshotValue(value, "Version"); }
        #endregion

        /// <summary>
        /// Public and static so the constructor initializer can reference it. Its single segment
        /// names the data-model key that holds this entry.
        /// </summary>
        public static string[] Path = [ "OperatingSystem" ];
    }
}
