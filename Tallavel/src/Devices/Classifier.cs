using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tallavel.Devices
{
    /// <summary>
    ///     Responsible for guessing the operating system of a particular host
    /// </summary>
    public static class Classifier
    {
        public const string ANDROID = "Android";
        public const string LINUX = "Linux";
        /// <summary>
        /// Server variants reuse their base system's string, so a returned value cannot tell a
        /// server from a workstation. Only UNKNOWN_SERVER differs.
        /// </summary>
        public const string LINUX_SERVER = "Linux"; // was "Unknown Server" but there isn't a common icon for that so switching to Linux
        public const string IOS = "iOS";
        public const string OSX = "Mac OSX";
        public const string OSX_SERVER = "Mac OSX"; // was "Unknown Server" but there isn't a common icon for that so switching to OSX
        public const string UNKNOWN = "";
        public const string UNKNOWN_SERVER = "Unknown Server";
        public const string UNIX = "Unix";
        public const string UNIX_SERVER = "Unix";
        public const string WINDOWS = "Windows";
        public const string WINDOWS_SERVER = "Windows";

        /// <summary>
        ///     Given a network device, we try to discern what it's operating system is.
        /// </summary>
        /// <param name="device">Network device to look at</param>
        /// <returns>Best Guess at the device's operating system</returns>
        public static String GuessOperatingSystem(NetworkDevice device)
        {
            // Every adapter is looked up, but only the first one whose MAC resolves sets
            // Manufacturer. A manufacturer already on the device is never overwritten.
            // NetworkAdapters must not be null.
            foreach (var adapter in device.NetworkAdapters)
            {
                var manufacturer = MacLookup.Lookup(adapter.MacAddress);
                if (String.IsNullOrEmpty(device.Manufacturer))
                {
                    device.Manufacturer = manufacturer;
                }
            }

            // Windows is tested first, so a host with NetBIOS or WMI open counts as Windows even
            // when SSH is also open.
            if (TestForWindows(device))
            {
                TestForServer(device);
                return WINDOWS;
            }

            // The Apple test reads the manufacturer filled in by the loop above, so that loop must
            // run before these tests.
            if (TestForUnix(device))
            {
                if (TestForOsx(device)) // Order is import, since osx is unix with a particular manufacturer
                {
                    TestForServer(device);
                    return OSX;
                }

                TestForServer(device);
                return UNIX;
            }

            // If we have a server of some kind but don't know what type
            if (TestForServer(device))
            {
                return UNKNOWN_SERVER;
            }

            // The iOS and Android tests match only devices with no known protocols, which none of
            // the tests above can match.
            if (TestForiOs(device))
            {
                return IOS;
            }

            if (TestForAndroid(device))
            {
                return ANDROID;
            }

            return UNKNOWN;
        }

        /// <summary>
        ///     Given a mac address and ports, attempt to infer the operating system.
        /// </summary>
        /// <param name="macAddress">Mac Address to lookup</param>
        /// <param name="ports">Ports to test</param>
        /// <returns>Best Guess at the device's operating system</returns>
        public static String GuessOperatingSystem(String macAddress, int[] ports)
        {
            var device = new NetworkDevice(ports: ports) { NetworkAdapters = new List<NetworkAdapter>() { new NetworkAdapter(null, macAddress) } };
            return GuessOperatingSystem(device);
        }

        // ---------------------------------------------------------------------------------------------------------------------
        // HELPERS

        /// <summary>
        ///     This test is used to check multiple protocols.
        /// </summary>
        /// <param name="protocols">Protocols</param>
        /// <param name="tests">Protocols to test for</param>
        /// <returns>True if all ports are in protocol</returns>
        private static Boolean TestForAll(ConnectionProtocol[] protocols, params ConnectionProtocol[] tests)
        {
            // Null protocols give false. An empty tests list gives true, because All is true over
            // no items.
            if (protocols == null) return false;

            return tests.All(test => protocols.Contains(test));
        }

        /// <summary>
        ///     Check if any of the open ports is in the protocol
        /// </summary>
        /// <param name="protocols">Protocols</param>
        /// <param name="tests">Ports/Protocol to test for</param>
        /// <returns>True if any given</returns>
        private static Boolean TestForAny(ConnectionProtocol[] protocols, params ConnectionProtocol[] tests)
        {
            // Null protocols or an empty tests list give false.
            if (protocols == null) return false;

            return tests.Any(test => protocols.Contains(test));
        }

        private static Boolean TestForNot(ConnectionProtocol[] protocols, params ConnectionProtocol[] tests)
        {
            // Returns false for null protocols, so missing port data never counts as "port not
            // open". An empty, non-null array does count.
            if (protocols == null) return false;

            // Negation necessary for not needing to define ports programmatically
            return !TestForAny(protocols, tests);
        }

        // ---------------------------------------------------------------------------------------------------------------------
        // OS CLASSIFIERS

        /// <summary>
        ///     Check if we are dealing with a windows machine
        /// </summary>
        private static Boolean TestForWindows(NetworkDevice device)
        {
            // && binds tighter than ||. The result is NetBIOS or WMI, or else RDP together with no
            // SSH.
            return TestForAny(device.Protocols, ConnectionProtocol.NetBiosTcp, ConnectionProtocol.Wmi) ||
                   TestForAll(device.Protocols, ConnectionProtocol.Rdp) &&
                   TestForNot(device.Protocols, ConnectionProtocol.Ssh); // Don't bother with telnet, proto is supposed to be dead
        }

        /// <summary>
        ///     Check for a server from open ports (might not be enterprise, but it's a server)
        /// </summary>
        private static Boolean TestForServer(NetworkDevice device)
        {
            // Any of the standard or alternate HTTP/HTTPS ports counts as a server.
            return TestForAny(device.Protocols, ConnectionProtocol.Http, ConnectionProtocol.Https, ConnectionProtocol.AlternateHttp, ConnectionProtocol.AlternateHttps);
        }

        /// <summary>
        ///     Check if we have a linux based machine
        /// </summary>
        private static Boolean TestForUnix(NetworkDevice device)
        {
            // Since there's no reliable way to map SSH to WMI, we need another test to not get confused between windows and linux here
            return TestForAny(device.Protocols, ConnectionProtocol.Ssh) &&
                   TestForNot(device.Protocols, ConnectionProtocol.Snmp); // Most linux machines don't have SNMP open by default, but windows (especially servers) do
        }

        private static Boolean TestForApple(NetworkDevice device)
        {
            // Only the first letter is case-insensitive: "Apple Inc" and "apple" match, "APPLE"
            // does not. A null or empty manufacturer is not Apple.
            return !String.IsNullOrEmpty(device.Manufacturer) && Regex.IsMatch(device.Manufacturer, @"^[aA]pple");
        }

        // Hackish tests for iOS, Android, and OS X variants of Linux based on hostname or manufacturer of chipset.

        private static Boolean TestForOsx(NetworkDevice device)
        {
            return TestForUnix(device) && TestForApple(device);
        }

        private static Boolean TestForiOs(NetworkDevice device)
        {
            // Applies only when no known protocol was found, with an Apple or unknown
            // manufacturer.
            if (device.Protocols == null || device.Protocols.Length == 0)
            {
                if (TestForApple(device) || String.IsNullOrEmpty(device.Manufacturer))
                {
                    if (!String.IsNullOrEmpty(device.HostName))
                    {
                        // Contains is case-sensitive, so a host name holding "iPhone" does not
                        // match.
                        return device.HostName.Contains("iphone") || device.HostName.Contains("ipad");
                    }
                }
            }

            return false;
        }

        private static Boolean TestForAndroid(NetworkDevice device)
        {
            // Any non-Apple manufacturer, or none, is allowed. The host name must contain
            // lowercase "android".
            if (device.Protocols == null || device.Protocols.Length == 0)
            {
                if (!TestForApple(device))
                {
                    if (!String.IsNullOrEmpty(device.HostName))
                    {
                        return device.HostName.Contains("android");
                    }
                }
            }

            return false;
        }
    }
}
