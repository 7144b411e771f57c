/*
 * Reads and writes the "DeviceType" key at the root of a snapshot data model. Its empty Path makes
 * HasBasePath false, so construction marks the entry as having data straight away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class DeviceType : SnapshotEntry
    {
        public static string[] Path = new string[0];

        public DeviceType(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("DeviceType")]
        public string Type
        {
            get { return GetSnapshotStringValue("DeviceType"); }
            set { SetSnapshotValue(value, "DeviceType"); }
        }
    }
}
