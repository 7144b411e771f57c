/*
 * SNMP resolver that reads basic system identity from a device with a single Get request for four
 * values: description, object identifier, contact and name. The values fill the snapshot's
 * computer-system fields. The manufacturer is derived by looking up the enterprise number taken
 * from the object identifier in ManagementOidLookup. The snapshot is returned whether or not the
 * request succeeded.
 */
using SnmpSharpNet;
using Tallavel.InventoryModule.Utilities;
using Tallavel.RemotingModule.Storage.SnapshotUtilities;
using Pdu = SnmpSharpNet.Pdu;

namespace Tallavel.RemotingModule.Utilities.Snmp {
    public class GenericSnmpResolver : SnmpResolver {

        private const string OID_DESCRIPTION = "1.3.6.1.2.1.1.1.0";
        private const string OID_OBJECT_ID = "1.3.6.1.2.1.1.2.0";
        private const string OID_CONTACT = "1.3.6.1.2.1.1.4.0";
        private const string OID_NAME = "1.3.6.1.2.1.1.5.0";

        public override SnmpSnapshot Resolve(AgentParameters parameters, UdpTarget target, SnmpSnapshot snapshot = null) {
            var list = GetPdu();
            
            // Each OID's position in the request is recorded so the matching value can be read
            // back by index from the response.
            var descIndex = AddOid(list, OID_DESCRIPTION);
            var oidIndex = AddOid(list, OID_OBJECT_ID);
            var contactIndex = AddOid(list, OID_CONTACT);
            var nameIndex = AddOid(list, OID_NAME);

            if (snapshot == null) {
                snapshot = new SnmpSnapshot();
            }
            
            try {
                var response = (SnmpV1Packet) target.Request(list, parameters);
                if (response != null) {
                    // A non-zero error status means the agent rejected the request, and the error
                    // index points at the failing variable; no fields are set in that case.
                    if (response.Pdu.ErrorStatus != 0) {
                        Logger.Error("Error while resolving with SNMP: Status {0}, Index {1}", response.Pdu.ErrorStatus, response.Pdu.ErrorIndex);
                    } else {
                        var responseList = response.Pdu.VbList;
                        var oid = Get(responseList, oidIndex);
                        snapshot.ComputerSystem.Description = Get(responseList, descIndex);
                        snapshot.ComputerSystem.PrimaryOwnerName = Get(responseList, contactIndex);
                        snapshot.ComputerSystem.Name = Get(responseList, nameIndex);
                        snapshot.ComputerSystem.ManagementOid = oid;
                        // The enterprise number is extracted from the object identifier and mapped
                        // to a name; unknown or non-enterprise identifiers give null.
                        snapshot.ComputerSystem.Manufacturer = ManagementOidLookup.Lookup(ExtractManagementKey(oid));
                    }
                }
            } catch (SnmpException) {
                //ignored
            } catch (System.Exception ex) {
                // SnmpException is swallowed without logging, while any other exception is logged;
                // in both cases the snapshot is returned as filled so far.
                Logger.Error(ex);
            }

            return snapshot;
        }
    }
}
