/*
 * Exposes the "ComputerSystemProduct" section of a snapshot data model as three string properties:
 * UUID, identifying number and version. Each is read and written by key under that section through
 * the SnapshotEntry helpers.
 */
using System.Collections;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class ComputerSystemProduct : SnapshotEntry
    {
        public static string[] Path = new[] {"ComputerSystemProduct" };

        public ComputerSystemProduct(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("UUID")]
        public string Uuid
        {
            // Read as a string rather than through GetSnapshotGuidValue, so GetDiff compares the
            // text ordinally and differently cased forms of one UUID count as a change.
            get { return GetSnapshotStringValue("UUID"); }
            set { SetSnapshotValue(value, "UUID"); }
        }

        [SnapshotField("IdentifyingNumber")]
        public string IdentifyingNumber
        {
            get { return GetSnapshotStringValue("IdentifyingNumber"); }
            set { SetSnapshotValue(value, "IdentifyingNumber"); }
        }

        [SnapshotField("Version")]
        public string Version
        {
            get { return GetSnapshotStringValue("Version"); }
            set { SetSnapshotValue(value, "Version"); }
        }        
    }
}
