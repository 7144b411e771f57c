/*
 * Holds one heartbeat as a string-keyed dictionary with a Queued flag, either taken as given or
 * converted from a JsonApiEntry.
 */
using Tallavel.Utilities.JSON;
using System.Collections.Generic;

namespace Tallavel.Utilities.Api
{
    public class HeartbeatPayload
    {
        public IDictionary<string, object> Payload { get; set; }
        public bool Queued { get; set; }

        public HeartbeatPayload(IDictionary<string, object> payload)
        {
            Payload = payload;
            Queued = false;
        }

        public HeartbeatPayload(JsonApiEntry payload)
        {
            // Queued is not set here, so it keeps its default of false.
            Payload = payload.ToJsonStruct(null, true);
        }
    }
}
