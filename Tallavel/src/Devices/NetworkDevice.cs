using System;
using System.Collections.Generic;

namespace Tallavel.Devices
{
    /// <summary>
    ///     Representation of a physical device on the network
    /// </summary>
    public class NetworkDevice
    {
        private Int32[] _ports;

        /// <summary>
        ///     FQDN for the device
        /// </summary>
        public String HostName { get; set; }

        /// <summary>
        ///     List of device protocols known to the agent
        /// </summary>
        public ConnectionProtocol[] Protocols { get; set; }

        /// <summary>
        ///     Chipset manufacturer
        /// </summary>
        public String Manufacturer { get; set; }

        /// <summary>
        ///     Adapters contained within the device
        /// </summary>
        public List<NetworkAdapter> NetworkAdapters { get; set; }
        
        /// <summary>
        ///     Array of open ports for the device
        /// </summary>
        public Int32[] OpenPorts
        {
            get => _ports;
            // Each assignment recomputes Protocols and overwrites any value set on it directly.
            // Null ports give an empty, non-null Protocols.
            set
            {
                _ports = value;
                Protocols = ConnectionProtocol.MatchKnownProtocols(_ports);
            }
        }

        public NetworkDevice(String hostName = null, Int32[] ports = null, String manufacturer = null)
        {
            HostName = hostName;
            // Assigned through the property so that Protocols is filled from construction on.
            OpenPorts = ports;
            Manufacturer = manufacturer;
            NetworkAdapters = new List<NetworkAdapter>();
        }

        /// <summary>
        /// The first adapter whose MAC resolves sets Manufacturer. Later adapters never replace it.
        /// </summary>
        public void AddAdapter(NetworkAdapter adapter)
        {
            NetworkAdapters.Add(adapter);

            if (string.IsNullOrEmpty(Manufacturer) && !String.IsNullOrEmpty(adapter.MacAddress))
            {
                Manufacturer = MacLookup.Lookup(adapter.MacAddress);
            }
        }
    }
}
