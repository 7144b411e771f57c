/*
 * Static entry point for SNMP scans: WalkAddress fills a new snapshot through a replaceable
 * resolver, which defaults to GenericSnmpResolver and can be restored with ResetResolver.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.RemotingModule.Storage.SnapshotUtilities;
using Tallavel.RemotingModule.Utilities.Snmp;
using System.Net;

namespace Tallavel.RemotingModule.Utilities {
    public static class SnmpUtilities {

        public static SnmpResolver Resolver { get; set; }

        static SnmpUtilities() {
            ResetResolver();
        }

        public static void ResetResolver() {
            Resolver = new GenericSnmpResolver();
        }

        /// <summary>
        /// Returns the snapshot it created, not the resolver's return value, so it relies on the
        /// resolver filling the instance passed in.
        /// </summary>
        public static Snapshot WalkAddress(IPAddress address) {
            var snap = new SnmpSnapshot();
            Resolver.Resolve(address, snap);
            return snap;
        }
    }
}
