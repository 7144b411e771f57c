/*
 * Wraps the snapshot section keyed "Minidumps" and exposes a single nullable Count. Count is read
 * from and written to that section through the SnapshotEntry helpers.
 */
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class MiniDumps : SnapshotEntry
    {
        public static string[] Path = new[]
        {
            "Minidumps"
        };

        public MiniDumps(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("Count")]
        public int? Count
        {
            get { return GetSnapshotIntValue("Count"); }
            set { SetSnapshotValue(value, "Count"); }
        }
        
    }
}
