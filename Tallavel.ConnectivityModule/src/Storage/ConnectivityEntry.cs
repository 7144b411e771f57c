/*
 * Describes one endpoint to check: its target, a threshold and which protocol to use.
 */
namespace Tallavel.ConnectivityModule.Storage
{
    public class ConnectivityEntry
    {
        public ConnectivityEntry()
        {
        }

        public int Id { get; set; }
        public string Target { get; set; }
        public int Threshold { get; set; }
        public string Protocol { get; set; }

        /// <summary>
        /// Named values for Protocol, though nothing in this class restricts Protocol to them.
        /// </summary>
        public const string PROTOCOL_HTTP = "HTTP";
        public const string PROTOCOL_ICMP = "ICMP";
    }
}
