/*
 * Snapshot specialised for SNMP scans, whose computer-system view carries the SNMP-only management
 * identifier.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.RemotingModule.Storage.Models;
using System.Collections.Generic;

namespace Tallavel.RemotingModule.Storage.SnapshotUtilities {
    public class SnmpSnapshot : Snapshot {

        public SnmpSnapshot(IDictionary<string, object> data = null, string type = null) : base(data, type) { }

        public SnmpComputerSystem ComputerSystem {
            get {
                // The view is built once over ScanData and cached in the inherited field, so later
                // edits through it land in the same underlying dictionary.
                return (SnmpComputerSystem)(_computerSystem ?? (_computerSystem = new SnmpComputerSystem(ScanData)));
            }
        }
    }
}
