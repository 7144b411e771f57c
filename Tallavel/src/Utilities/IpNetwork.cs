/*
 * Represents an address with a prefix length, parsed from IPv4 "a.b.c.d" or "a.b.c.d/n" text or
 * built from any IPAddress and a length. The subnet mask is computed lazily from Cidr through
 * SubnetMaskUtility and cached until IpAddress or Cidr changes. The Cidr setter validates against
 * MaximumCidr, which depends on IpAddress, so the address must be set first. GetNetworkAddresses
 * enumerates a block of 2^(MaximumCidr - Cidr) consecutive addresses starting at IpAddress.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Tallavel.Utilities
{
    /// <summary>
    /// Class to parse and compare *numerically* IP addresses.
    /// Can handle both IPv4 and IPv6 subnets using CIDR masks.
    /// </summary>
    [Serializable]
    public class IpNetwork
    {
        /// <summary>
        /// Prefix length used when the text carries no /n part, so a bare address parses as a
        /// single-host /32.
        /// </summary>
        public const int DEFAULT_CIDR = 32;
        #region Construction and Parsing

        private const string IP_MATCH   = "ip";
        private const string CIDR_MATCH = "cidr";

        /// <summary>
        /// Matches four octets of 0-255 with an optional /0 to /32 suffix; only IPv4 text is
        /// accepted here, even though the other constructor can hold an IPv6 address.
        /// </summary>
        private static readonly string _ipv4CidrString =
            $@"^(?<{IP_MATCH}>(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?)\.(?:2[0-4]\d|25[0-5]|[01]?\d\d?))(?:\/(?<{CIDR_MATCH}>[0-9]{{1}}|[0-2][0-9]|3[0-2]))?$";

        private static readonly Regex _iPv4CidrRegex = new Regex(_ipv4CidrString, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private IPAddress _ipAddress;
        private IPAddress _networkAddress;

        public static IpNetwork Parse(string ipString)
        {
            return new IpNetwork(ipString);
        }

        /// <summary>
        /// Only null and format failures are turned into false; any other exception still
        /// propagates to the caller.
        /// </summary>
        public static bool TryParse(string ipString, out IpNetwork address)
        {
            try
            {
                address = new IpNetwork(ipString);
                return true;
            }
            catch (ArgumentNullException)
            {
                address = null;
                return false;
            }
            catch (FormatException)
            {
                address = null;
                return false;
            }
        }

        public IpNetwork(IPAddress address, int cidr)
        {
            // Assigned before Cidr because the Cidr setter reads MaximumCidr, which throws when
            // IpAddress is null.
            IpAddress = address;

            Cidr = cidr;
        }

        public IpNetwork(String ipString)
        {
            if (ipString == null)
            {
                throw new ArgumentNullException("ipString");
            }

            Match match = _iPv4CidrRegex.Match(ipString);
            if (!match.Success)
            {
                throw new FormatException("Invalid format for IpNetwork");
            }

            IpAddress = IPAddress.Parse(match.Groups[IP_MATCH].Value);
            // The cidr group is empty when no /n suffix was given, which leaves Cidr at
            // DEFAULT_CIDR.
            if (!string.IsNullOrEmpty(match.Groups[CIDR_MATCH].Value))
            {
                Cidr = int.Parse(match.Groups[CIDR_MATCH].Value);
            }
        }

        #endregion

        public IPAddress IpAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
                _networkAddress = null;
                _subnetMask = null;
            }
        }

        private int _cidr = DEFAULT_CIDR;
        public int Cidr
        {
            get
            {
                return _cidr;
            }
            private set
            {
                // The valid range is 0 to 32 for IPv4 and 0 to 128 for IPv6; a null IpAddress
                // makes MaximumCidr throw before the range test runs.
                int maxCidr = MaximumCidr;

                if (value < 0 || value > maxCidr)
                {
                    throw new ArgumentException("bitmask length value is out of allowed range");
                }
                _cidr = value;

                _networkAddress = null;
                _subnetMask = null;
            }
        }

        private IPAddress _subnetMask;
        public IPAddress SubnetMask
        {
            // Computed on first read and cached; the IpAddress and Cidr setters null the cache so
            // that it is rebuilt for the new values.
            get { return _subnetMask ?? (_subnetMask = SubnetMaskUtility.GetSubnetMaskForCidr(Cidr)); }
        }

        public int MaximumCidr
        {
            get
            {
                if (IpAddress == null)
                {
                    throw new ArgumentException("can't get max bitmask length for null IpAddress");
                }

                int maxCidr = DEFAULT_CIDR;

                if (IpAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    maxCidr = 128;
                }

                return maxCidr;
            }
        }

        public IEnumerable<IPAddress> GetNetworkAddresses()
        {
            var count = Math.Pow(2, MaximumCidr - Cidr);
            // Counted up on the address bytes, so IPv6 addresses are stepped in full too.
            var bytes = IpAddress.GetAddressBytes();

            for (double i = 0; i < count; ++i)
            {
                IPAddress address = new IPAddress(bytes);
                yield return address;
                for (var b = bytes.Length - 1; b >= 0 && ++bytes[b] == 0; --b) { }
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = (IpNetwork)obj;
            return (((IpAddress == null && other.IpAddress == null) || IpAddress.Equals(other.IpAddress))
                        && (Cidr == other.Cidr));
        }

        public override int GetHashCode()
        {
            if (IpAddress != null)
            {
                // XOR of the same two fields that Equals compares, so equal networks get equal
                // hash codes.
                return IpAddress.GetHashCode() ^ Cidr.GetHashCode();
            }
            return Cidr.GetHashCode();
        }

        public override string ToString()
        {
            return (IpAddress == null) ? null : IpAddress + "/" + Cidr;
        }
    }
}
