/*
 * Formats a PhysicalAddress as colon-separated hex byte pairs, returning null for a null address.
 */
using System.Net.NetworkInformation;

namespace Tallavel.Utilities
{
    public static class PhysicalAddressUtility
    {
        public static string ToStringWithColons(this PhysicalAddress address)
        {
            if (address == null) return null;
            string mac = address.ToString();
            string newMac = "";
            // Example: 001122AABBCC becomes 00:11:22:AA:BB:CC after the trailing colon is trimmed;
            // an empty address gives an empty string.
            for (int i = 0; i <= mac.Length - 2; i += 2)
                newMac += mac.Substring(i, 2) + ":";

            if (newMac.Length > 0)
                newMac = newMac.Substring(0, newMac.Length - 1);
            return newMac;
        }
    }
}
