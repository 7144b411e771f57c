/*
 * Snapshot of one ping result with read-only properties, built either from a PingReply or from
 * explicit values.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Tallavel.RemotingModule.Utilities {
    public class PingResponse {
    
        public IPAddress Address { get; private set; }
        public bool Pingable { get; private set; }
        public long RoundtripTime { get; private set; }
        public IPStatus Status { get; private set; }

        /// <summary>
        /// A host counts as pingable only when the status is Success; the address and round-trip
        /// time are copied from the reply whatever the status.
        /// </summary>
        public PingResponse(PingReply reply) : this(reply.Address, reply.Status == IPStatus.Success, reply.RoundtripTime, reply.Status) { }
        public PingResponse(IPAddress address, bool pingable, long roundtripTime, IPStatus status) {
            Address = address;
            Pingable = pingable;
            RoundtripTime = roundtripTime;
            Status = status;
        }
    }
}
