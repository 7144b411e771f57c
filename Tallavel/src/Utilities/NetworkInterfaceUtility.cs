/*
 * Lists the machine's Ethernet and Wi-Fi interfaces and, unless allowVirtual is true, drops any
 * that look virtual.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Tallavel.Utilities
{
  public static class NetworkInterfaceUtility
  {
    public static NetworkInterface[] GetValidNetworkInterfaces(bool allowVirtual = false)
    {
      var ifaces = NetworkInterface.GetAllNetworkInterfaces();
      var validIfaces = new List<NetworkInterface>();

      foreach (var iface in ifaces)
      {
        var shouldAdd = true;
        if (!allowVirtual)
        {
          if (AppearsVirtual(iface))
          {
            shouldAdd = false;
          }
        }

        if (shouldAdd)
        {
          if (IsSupportedConnectionType(iface))
          {
            validIfaces.Add(iface);
          }
        }
      }

      return validIfaces.ToArray();
    }

    private static bool AppearsVirtual(NetworkInterface iface)
    {
      var gateway = iface.GetIPProperties().GatewayAddresses.FirstOrDefault();
      // An interface counts as virtual when it has no gateway, when its first gateway address is
      // not routable according to NetworkAddressUtility, or when its name contains "Virtual" or
      // "VMWare" (case-sensitive), so any adapter without a gateway is excluded too.
      var isVirtual = ((gateway == null) ||
                       (!NetworkAddressUtility.IsRoutableIpAddress(gateway.Address) ||
                        iface.Name.Contains("Virtual") || iface.Name.Contains("VMWare")));

      return isVirtual;
    }

    private static bool IsSupportedConnectionType(NetworkInterface iface)
    {
      return ((iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ||
              (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet));
    }
  }
}
