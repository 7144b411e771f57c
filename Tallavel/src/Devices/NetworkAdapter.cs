/*
 * One adapter's IP and MAC address; a null or empty address leaves Address null, while malformed
 * text makes IPAddress.Parse throw.
 */
using System.Net;

namespace Tallavel.Devices
{
    public class NetworkAdapter
    {
        public IPAddress Address { get; set; }
        public string MacAddress { get; set; }

        public NetworkAdapter(string address, string mac)
        {
            if (!string.IsNullOrEmpty(address))
            {
                Address = IPAddress.Parse(address);
            }
            MacAddress = mac;
        }
    }
}
