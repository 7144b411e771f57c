/*
 * Adds an SNMP management object identifier to the inventory computer-system model; it is read
 * from and written to the snapshot data under the key "ManagementOID" and exposed as the snapshot
 * field "management_oid".
 */
using Tallavel.InventoryModule.Storage.Models;
using Tallavel.InventoryModule.Utilities;
using System.Collections.Generic;

namespace Tallavel.RemotingModule.Storage.Models {
    public class SnmpComputerSystem : ComputerSystem {

        public SnmpComputerSystem(IDictionary<string, object> dataModel) : base(dataModel) { }

        [SnapshotField("management_oid")]
        public string ManagementOid
        {
            get => GetSnapshotStringValue("ManagementOID");
            set => SetSnapshotValue(value, "ManagementOID");
        }
    }
}
