/*
 * Extension helpers that treat IPv4 addresses as 32-bit numbers for offsetting, and that compare
 * addresses of any one family byte by byte. ToComparable packs the four octets into a big-endian
 * value. GenerateIpAddressAtOffset adds to that value and uses ReverseIpAddressLong to reorder the
 * bytes for the IPAddress(long) constructor. IsInRange builds on CompareTo.
 */
using System;
using System.Net;

namespace Tallavel.Utilities
{
    public static class IpAddressExtensions
    {
        /// <summary>
        /// turns in into a faint integer for easy comparison
        /// </summary>
        public static long ToComparable(this IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return ((uint)((bytes[0] << 24) + (bytes[1] << 16) + (bytes[2] << 8) + bytes[3]));
        }

        public static long ReverseIpAddressLong(this long address)
        {
            // On a little-endian host GetBytes puts the lowest byte first, so 0xC0A80001 has 0x01
            // at index 0 and 0xC0 at index 3. The result is 0x0100A8C0, which IPAddress(long)
            // reads back as 192.168.0.1.
            byte[] bytes = BitConverter.GetBytes(address);
            return ((uint)((bytes[0] << 24) + (bytes[1] << 16) + (bytes[2] << 8) + bytes[3]));
        }

        public static IPAddress GenerateIpAddressAtOffset(this IPAddress startingAddress, int offset)
        {
            return new IPAddress(ReverseIpAddressLong(startingAddress.ToComparable() + offset));
        }

        public static int CompareTo(this IPAddress address, IPAddress testAddress)
        {
            var result = 0;
            if (address.AddressFamily == testAddress.AddressFamily)
            {
                byte[] addressBytes = address.GetAddressBytes();
                byte[] testAddressBytes = testAddress.GetAddressBytes();

                // Compares in lexicographic byte order from the most significant octet: the first
                // differing byte decides, and equal arrays leave result at 0. Both arrays have the
                // same length because the families match.
                for (int i = 0; i < addressBytes.Length; i++)
                {
                    if (addressBytes[i] < testAddressBytes[i])
                    {
                        result = -1;
                        break;
                    }
                    if (addressBytes[i] > testAddressBytes[i])
                    {
                        result = 1;
                        break;
                    }
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("address", "Cannot compare two addresses no in the same Address Family.");
            }

            return result;
        }

        /// <summary>
        /// returns true if address is between (inclusive) start and end
        /// </summary>
        public static bool IsInRange(this IPAddress address, IPAddress startAddress, IPAddress endAddress)
        {
            // Family mismatches return false here rather than reaching CompareTo, which would
            // throw for them.
            if (startAddress.AddressFamily != endAddress.AddressFamily)
            {
                return false;
            }
            
            if (startAddress.AddressFamily != address.AddressFamily)
            {
                return false;
            }

            return (address.CompareTo(startAddress) >= 0) && (address.CompareTo(endAddress) <= 0);
        }
    }
}
