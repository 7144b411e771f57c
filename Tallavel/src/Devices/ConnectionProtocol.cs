/*
 * Fixed catalogue of well-known ports, each a shared ConnectionProtocol instance with a port and
 * label, plus a lookup that turns a device's open port numbers into matching catalogue entries.
 * MatchKnownProtocols returns these same static instances, so callers such as Classifier can test
 * membership with Contains by reference. Only ports present in PriorityList are recognised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Tallavel.Devices
{
    public class ConnectionProtocol
    {
        // Common Ports: https://en.wikipedia.org/wiki/List_of_TCP_and_UDP_port_numbers
        // The port numbers are sorted in growing order of popularity for devices
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Empty = new ConnectionProtocol { Port = 0, Name = "EMPTY" };
        /// <summary>
        /// AlternateHttp and AlternateHttps reuse the labels HTTP and HTTPS, so Name is not unique;
        /// only Port tells them apart.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol AlternateHttp = new ConnectionProtocol { Port = 8080, Name = "HTTP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol AlternateHttps = new ConnectionProtocol { Port = 8443, Name = "HTTPS" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol NetBiosTcp = new ConnectionProtocol { Port = 139, Name = "NETBIOS_TCP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Rdp = new ConnectionProtocol { Port = 3389, Name = "RDP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Sip = new ConnectionProtocol { Port = 5060, Name = "SIP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Snmp = new ConnectionProtocol { Port = 161, Name = "SNMP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Https = new ConnectionProtocol { Port = 443, Name = "HTTPS" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Http = new ConnectionProtocol { Port = 80, Name = "HTTP" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol JetDirect = new ConnectionProtocol { Port = 9100, Name = "JETDIRECT" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Ssh = new ConnectionProtocol { Port = 22, Name = "SSH" };
        [SuppressMessage("ReSharper", "InconsistentNaming")] public static ConnectionProtocol Wmi = new ConnectionProtocol { Port = 135, Name = "WMI" };
        
        /// <summary>
        /// Setters are private, so Name and Port are fixed by the static initialisers above.
        /// </summary>
        public String Name { get; private set; }
        public Int32 Port { get; private set; }

        /// <summary>
        /// Only entries listed here can be matched; Empty is absent, so port 0 yields nothing.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public static ConnectionProtocol[] PriorityList =
        {
            Wmi,
            Ssh,
            Snmp,
            Sip,
            JetDirect,
            NetBiosTcp,
            Rdp,
            Https,
            Http,
            AlternateHttp,
            AlternateHttps
        };

        /// <summary>
        /// Example: ports {22, 80, 22, 9999} give [Ssh, Http, Ssh]; output follows input order,
        /// duplicates repeat, unknown ports drop out.
        /// </summary>
        public static ConnectionProtocol[] MatchKnownProtocols(Int32[] ports)
        {
            var protocols = new List<ConnectionProtocol>();
            // A null port array gives an empty array rather than null, so a device built without
            // ports still gets an empty Protocols.
            if (ports == null) return protocols.ToArray();

            // Find all known ports from our list above
            foreach (var port in ports)
            {
                // Each port is checked against every listed entry; the listed ports are distinct,
                // so at most one entry is added per port.
                protocols.AddRange(PriorityList.Where(protocol => protocol.Port == port));
            }

            return protocols.ToArray();
        }
    }
}
