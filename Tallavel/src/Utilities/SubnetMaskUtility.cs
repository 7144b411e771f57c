using System;
using System.Net;

namespace Tallavel.Utilities
{
    public static class SubnetMaskUtility
    {
        public static readonly IPAddress ClassC = GetSubnetMaskForCidr(24);

        /// <summary>
        /// The IPv4 subnet mask of a CIDR prefix length (0 to 32), e.g. 24 gives 255.255.255.0.
        /// </summary>
        public static IPAddress GetSubnetMaskForCidr(int cidr)
        {
            if (cidr < 0 || cidr > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(cidr), cidr, "A CIDR prefix length is between 0 and 32");
            }

            uint mask = cidr == 0 ? 0 : uint.MaxValue << (32 - cidr);
            return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask });
        }
    }
}
