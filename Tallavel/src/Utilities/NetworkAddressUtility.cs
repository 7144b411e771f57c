/*
 * Static helpers that expand range notations into address lists and do mask arithmetic on
 * addresses. A range string is tried in turn as a single address, as CIDR through IpNetwork, and
 * as a third-octet range. BreakoutThirdOctet splits a third-octet range into last-octet ranges and
 * feeds them back through the list overload. A last-octet range is finally turned into start and
 * end addresses for the numeric overload. The network, broadcast and subnet tests AND or OR the
 * address bytes with mask bytes, given directly or built by SubnetMaskUtility from a prefix
 * length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using NLog;
using Tallavel.Utilities.Api;

// ReSharper disable ArrangeRedundantParentheses

namespace Tallavel.Utilities
{
    public static class NetworkAddressUtility
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static readonly HashSet<string> _localIps;
        private const string PREFIX_CAPTURE = "prefix";
        private const string START_CAPTURE = "start";
        private const string END_CAPTURE = "end";

        private static readonly Regex _ipRangeRegex = new Regex(@"^(?<" + PREFIX_CAPTURE +
                                                                @">(?:(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3})" +
                                                                @"(?<" + START_CAPTURE + @">2[0-4]\d|25[0-5]|[01]?\d\d?)-" +
                                                                @"(?<" + END_CAPTURE + @">2[0-4]\d|25[0-5]|[01]?\d\d?)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a third-octet range such as 10.0.1-3.5 or 10.0.1-3.5-9. The final part may be a
        /// number, a dash pair or empty, and only the third-octet bounds are captured.
        /// </summary>
        private static Regex _thirdOctet  = new Regex(@"^(?<" + PREFIX_CAPTURE +
                                                      @">(?:(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.){2})" +
                                                      @"((?<" + START_CAPTURE + @">2[0-4]\d|25[0-5]|[01]?\d\d?)-" +
                                                      @"(?<" + END_CAPTURE + @">2[0-4]\d|25[0-5]|[01]?\d\d?)\.)" +
                                                      @"(?:(\d*|\d*-\d*))$",
    RegexOptions.Compiled);


        static NetworkAddressUtility()
        {
            var hostname = SystemInformation.GatherHostName();
            _localIps = new HashSet<string>(SystemInformation.GatherIpAddressesStr(true))
                            {
                                hostname.ToLower(),
                                "127.0.0.1",
                                "localhost"
                            };
        }

        public static IList<IPAddress> GetIpRangeAddresses(IEnumerable<string> ranges)
        {
            var results = new List<IPAddress>();
            foreach (string range in ranges)
            {
                try
                {
                    // Enumeration happens inside the try, so an ArgumentException raised while a
                    // lazy range is being read is also caught. That range is logged and skipped,
                    // and later ranges still run.
                    foreach (IPAddress address in GetIpRangeAddresses(range))
                    {
                        // List.Contains uses IPAddress equality and keeps the first occurrence;
                        // because the check is a linear scan, the cost grows with the square of
                        // the total count.
                        if (results.Contains(address))
                        {
                            _logger.Warn("Duplicate IP {0} detected -- ranges appear to overlap", address);
                            continue;
                        }
                        results.Add(address);
                    }
                }
                catch (ArgumentException ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not parse range {0}", range);
                }
            }

            return results;
        }

        public static bool IsRoutableIpAddress(IPAddress address)
        {
            if (address == null)
            {
                return false;
            }

            if (IPAddress.IsLoopback(address)
                || Equals(address, IPAddress.Any)
                || Equals(address, IPAddress.Broadcast)
                || Equals(address, IPAddress.None))
            {
                return false;
            }
            return true;
        }

        public static bool IsMatchingIpAddress(IPAddress address, params IPAddress[] matches)
        {
            // Non-routable inputs never match, even when the same address appears in matches.
            if (!IsRoutableIpAddress(address))
            {
                return false;
            }

            foreach (IPAddress compAddress in matches)
            {
                if (Equals(compAddress, address))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsMatchingIpNetwork(IPAddress address, params IPAddress[] matches)
        {
            // Uses SubnetMaskUtility.ClassC as the mask.
            return IsMatchingIpNetwork(address, SubnetMaskUtility.ClassC, matches);
        }

        public static bool IsMatchingIpNetwork(IPAddress address, IPAddress subnetMask, params IPAddress[] matches)
        {
            if (!IsRoutableIpAddress(address))
            {
                return false;
            }

            foreach (IPAddress compAddress in matches)
            {
                // One match in the same masked network is enough. A candidate whose family differs
                // from the address or the mask gives false for that candidate.
                if (AreInSameSubnet(compAddress, address, subnetMask))
                {
                    return true;
                }
            }
            return false;
        }

        public static IEnumerable<IPAddress> GetIpRangeAddresses(IPAddress start, IPAddress end)
        {
            long comparableStart = BitConverter.ToUInt32(start.GetAddressBytes().Reverse().ToArray(), 0);
            long comparableEnd = BitConverter.ToUInt32(end.GetAddressBytes().Reverse().ToArray(), 0);

            for (long i = comparableStart; i <= comparableEnd; i++)
            {
                byte[] bytes = BitConverter.GetBytes(i);
                // Bytes 3 down to 0 of the little-endian long put the octets back in network
                // order.
                yield return new IPAddress(new[]
                                               {
                                                   bytes[3],
                                                   bytes[2],
                                                   bytes[1],
                                                   bytes[0],
                                               });
            }
        }

        public static IEnumerable<IPAddress> GetIpRangeAddresses(String start, String end)
        {
            return GetIpRangeAddresses(IPAddress.Parse(start), IPAddress.Parse(end));
        }

        public static IEnumerable<IPAddress> GetIpRangeAddresses(string ipNetworkRange)
        {
            IPAddress ip;
            // Order matters: a plain address, including IPv6, is returned as one item before the
            // CIDR and range patterns are tried.
            if (IPAddress.TryParse(ipNetworkRange, out ip))
            {
                return new[] { ip };
            }

            IpNetwork ipNetwork;
            if (IpNetwork.TryParse(ipNetworkRange, out ipNetwork))
            {
                // The block starts at the parsed address itself, as described in
                // IpNetwork.GetNetworkAddresses.
                return ipNetwork.GetNetworkAddresses();
            }

            if (_thirdOctet.Match(ipNetworkRange).Success)
            {
                // Each third-octet value becomes its own string and goes back through the list
                // overload, so an ArgumentException from one resulting last-octet range is logged
                // there rather than thrown.
                return GetIpRangeAddresses(BreakoutThirdOctet(ipNetworkRange));
            }

            Match match = _ipRangeRegex.Match(ipNetworkRange);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid range format (try something like 192.168.0.1-255");
            }

            string prefix = match.Groups[PREFIX_CAPTURE].Value;
            string start = match.Groups[START_CAPTURE].Value;
            string end = match.Groups[END_CAPTURE].Value;

            if (Convert.ToInt32(start) >= Convert.ToInt32(end))
            {
                throw new ArgumentException("End of range must be greater than beginning");
            }

            return GetIpRangeAddresses(IPAddress.Parse(prefix + start), IPAddress.Parse(prefix + end));
        }

        public static IEnumerable<string> BreakoutThirdOctet(string ipNetworkRange)
        {
            String[] breakoutIP = ipNetworkRange.Split('.');

            String[] subRange = breakoutIP[2].Split('-');

            int currentIP = Int32.Parse(subRange[0]);
            int lastIP = Int32.Parse(subRange[1]);
            // The upper bound is included; a lower bound above it yields no strings.
            for (int i = currentIP; i < lastIP + 1; i++)
            {
                string newRange = $"{breakoutIP[0]}.{breakoutIP[1]}.{i}.{breakoutIP[3]}";
                yield return newRange;
            }

        }

        public static bool AreInSameSubnet(IPAddress first, IPAddress second, IPAddress netmask)
        {
            // Differing families give false instead of comparing unlike byte arrays.
            if (first.AddressFamily != second.AddressFamily)
            {
                return false;
            }

            if (first.AddressFamily != netmask.AddressFamily)
            {
                return false;
            }

            return CalculateNetwork(first, netmask).Equals(CalculateNetwork(second, netmask));
        }

        public static bool AreInSameSubnet(IpNetwork first, IpNetwork second)
        {
            if (first.IpAddress.AddressFamily != second.IpAddress.AddressFamily)
            {
                return false;
            }

            if (first.SubnetMask.AddressFamily != second.SubnetMask.AddressFamily)
            {
                return false;
            }

            // Each side is masked with its own prefix length, and IpNetwork equality also compares
            // the lengths, so the same address as /8 and as /24 is not in the same subnet.
            return CalculateNetwork(first).Equals(CalculateNetwork(second));
        }

        public static bool IsInSubnet(IpNetwork subnet, IPAddress host)
        {
            if (subnet.IpAddress.AddressFamily != host.AddressFamily)
            {
                return false;
            }

            if (subnet.SubnetMask.AddressFamily != host.AddressFamily)
            {
                return false;
            }

            // The host is wrapped with the subnet's prefix length, so both sides are masked alike.
            return AreInSameSubnet(subnet, new IpNetwork(host, subnet.Cidr));
        }

        public static IPAddress CalculateNetwork(IPAddress host, IPAddress netmask)
        {
            try
            {
                byte[] hostBytes = host.GetAddressBytes();
                byte[] netmaskBytes = netmask.GetAddressBytes();
                var resultBytes = new byte[hostBytes.Length];

                for (int i = 0; i < hostBytes.Length; ++i)
                {
                    resultBytes[i] = (byte)(hostBytes[i] & netmaskBytes[i]);
                }

                return new IPAddress(resultBytes);
            }
            catch (Exception)
            {
                // A failure, such as a mask with fewer bytes than the host, breaks into an
                // attached debugger and then falls through to IPAddress.Any.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            return IPAddress.Any;
        }

        public static IPAddress CalculateNetwork(IPAddress host, int cidr)
        {
            IPAddress netmask = SubnetMaskUtility.GetSubnetMaskForCidr(cidr);
            return CalculateNetwork(host, netmask);
        }

        public static IpNetwork CalculateNetwork(IpNetwork ipAddress)
        {
            byte[] hostBytes = ipAddress.IpAddress.GetAddressBytes();
            byte[] netmaskBytes = SubnetMaskUtility.GetSubnetMaskForCidr(ipAddress.Cidr).GetAddressBytes();
            var resultBytes = new byte[hostBytes.Length];

            for (int i = 0; i < hostBytes.Length; ++i)
            {
                resultBytes[i] = (byte)(hostBytes[i] & netmaskBytes[i]);
            }

            // The result keeps the input's prefix length, so it compares equal to another network
            // masked with the same length.
            return new IpNetwork(new IPAddress(resultBytes), ipAddress.Cidr);
        }

        public static IPAddress CalculateSubnetBroadcast(IPAddress host, IPAddress netmask)
        {
            byte[] hostBytes = host.GetAddressBytes();
            byte[] netmaskBytes = netmask.GetAddressBytes();
            var resultBytes = new byte[hostBytes.Length];

            for (int i = 0; i < hostBytes.Length; ++i)
            {
                resultBytes[i] = (byte)(hostBytes[i] | ~(netmaskBytes[i]));
            }

            return new IPAddress(resultBytes);
        }

        public static IPAddress CalculateSubnetBroadcast(IpNetwork ipAddress)
        {
            byte[] hostBytes = ipAddress.IpAddress.GetAddressBytes();
            byte[] netmaskBytes = SubnetMaskUtility.GetSubnetMaskForCidr(ipAddress.Cidr).GetAddressBytes();
            var resultBytes = new byte[hostBytes.Length];

            for (int i = 0; i < hostBytes.Length; ++i)
            {
                // Same arithmetic as the mask overload, with the mask built from the network's own
                // prefix length.
                resultBytes[i] = (byte)(hostBytes[i] | ~(netmaskBytes[i]));
            }

            return new IPAddress(resultBytes);
        }

        public static int CalculateNetworkMaskLength(long numberOfAddresses)
        {
            if (numberOfAddresses < 1)
            {
                throw new ArgumentException("number of addresses must be greater than one");
            }

            // Returns the smallest IPv4 prefix that holds the count. For 300, ceil(log2 300) is 9
            // host bits, giving /23 (512 addresses); 1 gives /32 and 256 gives /24.
            return (32 - (int)Math.Ceiling(Math.Log(numberOfAddresses, 2)));
        }

        public static int GetNetworkMask(int numberOfAddresses)
        {
            // Same formula as CalculateNetworkMaskLength, without its check for counts below one.
            return (32 - (int)Math.Ceiling(Math.Log(numberOfAddresses, 2)));
        }

        public static int GetMinimumNetworkSize(int numberOfAddresses)
        {
            // Rounds the count up to a power of two: 300 gives 512, and an exact 256 stays 256.
            var mask = (int)Math.Ceiling(Math.Log(numberOfAddresses, 2));
            return (int)Math.Pow(2, mask);
        }

        public static bool IsIPv4(IPAddress ipAddress)
        {
            return ipAddress.AddressFamily.Equals(AddressFamily.InterNetwork);
        }

        public static bool IsIPv6(IPAddress ipAddress)
        {
            return ipAddress.AddressFamily.Equals(AddressFamily.InterNetworkV6);
        }

        public static int[] SplitOctets(IPAddress ipAddress)
        {
            if (IsIPv6(ipAddress))
            {
                return null;
            }
            // Works on the dotted text form; IPv6 returns null rather than an array.
            return (from i in ipAddress.ToString().Split('.') select SafeValue.Integer(i)).ToArray();
        }

        public static int GetOctet(IPAddress ipAddress, int index)
        {
            if (IsIPv6(ipAddress))
            {
                return -1;
            }

            int[] octets = (from i in ipAddress.ToString().Split('.') select SafeValue.Integer(i)).ToArray();
            // Returns -1 for IPv6 or for an index past the last octet, so for IPv4 index 3 is the
            // highest that gives a value.
            return (octets.Length <= index) ? -1 : octets[index];
        }
    }
}
