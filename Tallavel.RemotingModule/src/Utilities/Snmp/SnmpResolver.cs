/*
 * Base class for SNMP device resolvers, holding shared helpers: building a UDP target on port 161,
 * adding OIDs to a request while tracking their index, and reading response values safely by
 * index. It also extracts the enterprise number from an object identifier. The IPAddress overloads
 * of Resolve open and dispose the UDP target around the abstract Resolve that subclasses
 * implement, using SNMPv1 with the "public" community by default.
 */
using SnmpSharpNet;
using Tallavel.InventoryModule.Devices;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.RemotingModule.Storage.SnapshotUtilities;
using System.Net;

namespace Tallavel.RemotingModule.Utilities.Snmp {
    
    public abstract class SnmpResolver : DeviceResolver {

        public static readonly OctetString CommunityPublic = new OctetString("public");

        public const int SNMP_PORT = 161;
        private const int SNMP_TIMEOUT = 8000;
        private const int SNMP_RETRY_COUNT = 1;

        /// <summary>
        /// Both parameter sets are static objects shared by all callers; their versions are set in
        /// the static constructor.
        /// </summary>
        public static AgentParameters DefaultParametersV1 { get; private set; } = new AgentParameters(CommunityPublic);
        public static AgentParameters DefaultParametersV2C { get; private set; } = new AgentParameters(CommunityPublic);

        static SnmpResolver() {
            DefaultParametersV1.Version = SnmpVersion.Ver1;
            DefaultParametersV2C.Version = SnmpVersion.Ver2;
        }
        
        public abstract SnmpSnapshot Resolve(AgentParameters parameters, UdpTarget target, SnmpSnapshot snapshot);
        
        /// <summary>
        /// Returns the position of the OID just appended: the first call on an empty list returns
        /// 0, and the next returns 1.
        /// </summary>
        public int AddOid(VbCollection list, string oid) {
            list.Add(oid);
            return list.Count - 1;
        }

        public int AddOid(Pdu pdu, string oid) {
            return AddOid(pdu.VbList, oid);
        }
        
        public UdpTarget BuildTarget(IPAddress target) {
            return new UdpTarget(target, SNMP_PORT, SNMP_TIMEOUT, SNMP_RETRY_COUNT);
        }
        
        /// <summary>
        /// Only identifiers under the enterprises prefix 1.3.6.1.4.1. give a key, namely the first
        /// number after it. For example, 1.3.6.1.4.1.12345.2.1 gives "12345". Anything else, null
        /// or empty gives null.
        /// </summary>
        public string ExtractManagementKey(string oid) {
            if (string.IsNullOrEmpty(oid)) return null;
            if (!oid.StartsWith("1.3.6.1.4.1.")) {
                return null;
            }

            oid = oid.Replace("1.3.6.1.4.1.", "");
            var sections = oid.Split('.');

            var company = sections[0];
            return company;
        }
        
        /// <summary>
        /// Returns null when the response has fewer entries than requested or the entry is null, so
        /// short responses do not throw.
        /// </summary>
        public string Get(VbCollection list, int index) {
            if (list.Count <= index || list[index] == null) return null;
            return list[index].Value.ToString();
        }
        
        public Pdu GetPdu(PduType type = PduType.Get) {
            return new Pdu(type);
        }
        
        /// <summary>
        /// Uses the SNMPv1 defaults; a null snapshot is replaced with a new SnmpSnapshot.
        /// </summary>
        public virtual Snapshot Resolve(IPAddress target, Snapshot snapshot = null) {
            return Resolve(DefaultParametersV1, target, snapshot == null ? new SnmpSnapshot() : snapshot.Cast<SnmpSnapshot>());
        }
        
        public virtual Snapshot Resolve(AgentParameters parameters, IPAddress target, SnmpSnapshot snapshot) {
            // The UDP target is disposed once the request completes.
            using (var udpTarget = BuildTarget(target)) {
                return Resolve(parameters, udpTarget, snapshot);
            }
        }
    }
}
