using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;

namespace Tallavel.Utilities
{
    public static class SystemInformation
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool IsWindows
        {
            get
            {
                var platform = Environment.OSVersion.Platform;
                return platform == PlatformID.Win32NT || platform == PlatformID.Win32Windows || platform == PlatformID.Win32S || platform == PlatformID.WinCE;
            }
        }

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// The machine's host name; never throws (the machine name when DNS can't answer).
        /// </summary>
        public static string GatherHostName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not read the host name");
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// The IPv4 and IPv6 addresses of this machine's interfaces, as strings; never throws.
        /// </summary>
        /// <param name="onlyOperational">Only the interfaces that are up.</param>
        public static IList<string> GatherIpAddressesStr(bool onlyOperational)
        {
            var addresses = new List<string>();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (onlyOperational && networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork || address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            addresses.Add(address.Address.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not read the network addresses");
            }
            return addresses;
        }
    }
}
