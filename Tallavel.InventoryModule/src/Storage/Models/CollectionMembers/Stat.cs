/*
 * Key/value pair entry that StatList holds, stored under the snapshot keys "Key" and "Value".
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Stat: SnapshotEntry
    {
        /// <summary>
        /// Passes the data model and path straight to SnapshotEntry to bind this entry. The
        /// parameterless overload below calls the base parameterless constructor instead.
        /// </summary>
        public Stat(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path) { }

        public Stat() { }

        #region SnapshotFields
        [SnapshotField("Key")]
        public string? Key { get => GetSnapshotStringValue("Key"); set => SetSnapshotValue(value, "Key"); }

        [SnapshotField("Value")]
        public int? Value { get => GetSnapshotIntValue("Value"); set => SetSnapshotValue(value, "Value"); }
        #endregion
    }
}
