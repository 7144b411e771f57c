/*
 * Network probe helpers used by the remoting code: a TCP connect check, DNS lookups in both
 * directions, and ICMP pings returned either as raw replies or wrapped in PingResponse. A failed
 * or timed-out port check is reported as false. Cancellation is not turned into false: it surfaces
 * as an exception to the caller. Each call logs its target at debug level through one shared class
 * logger.
 */
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavel.RemotingModule.Utilities {
    
    public static class NetworkUtilities {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static async Task<bool> ScanPortAsync(IPAddress target, int port, int timeout = 5000) => await ScanPortAsync(target, port, CancellationToken.None, timeout);
        /// <summary>
        /// Contains no await, so the blocking TCP check runs on the caller's thread and the
        /// returned task is already complete; the 5000 ms default from the overload above is passed
        /// through as the timeout.
        /// </summary>
        public static async Task<bool> ScanPortAsync(IPAddress target, int port, CancellationToken token, int timeout = 15000) {
            return ScanPortWithTCP(target, port, token, timeout);
        }

        public static bool ScanPortWithTCP(IPAddress target, int port, CancellationToken token, int timeout = 15000) {
            try {
                using (var tcp = new TcpClient()) {
                    tcp.SendTimeout = 15000;
                    tcp.ReceiveTimeout = 15000;
                    
                    // The connect is started first and then waited on, so the wait can honour both
                    // the timeout and the token; a token that is already cancelled throws before
                    // any wait.
                    var task = tcp.ConnectAsync(target, port);
                    token.ThrowIfCancellationRequested();
                    
                    // Wait returns false once the timeout elapses, and the method then returns
                    // false; disposing the client closes the pending socket. A refused connection
                    // faults the task, so Wait throws an AggregateException, which is logged and
                    // also yields false.
                    if (task.Wait(timeout, token)) {
                        if (task.IsCompleted && !task.IsFaulted) {
                            _logger.Debug("Successfully made TCP connection to {0} on port {1}", target, port);
                            return true;
                        }
                    }
                }
            } catch (AggregateException) {
                _logger.Debug("AggregateException for TCP connection to {0} on port {1}", target, port);
            } catch (SocketException) {
                _logger.Debug("SocketException for TCP connection to {0} on port {1}", target, port);
            }

            return false;
        }

        public static IPHostEntry ResolveHostname(IPAddress ip) {
            _logger.Debug("Attempting to resolve {0} to a hostname", ip);
            return Dns.GetHostEntry(ip);
        }

        public static async Task<IPAddress> ResolveAddressAsync(string hostname) {
            var dnsEntry = await Dns.GetHostEntryAsync(hostname);
            // Only IPv4 addresses are accepted; First throws if the host resolves to IPv6
            // addresses alone.
            return dnsEntry.AddressList.First(i => i.AddressFamily == AddressFamily.InterNetwork);
        }

        public static Task<PingReply> PingAsync(string host) {
            var ping = new Ping();
            _logger.Debug("Sending ping to {0}", host);
            return ping.SendPingAsync(host);
        }

        public static Task<PingReply> PingAsync(IPAddress address) => PingAsync(address.ToString());

        /// <summary>
        /// Blocking form: the raw reply is wrapped so callers get Pingable already computed.
        /// </summary>
        public static PingResponse Ping(string host) {
            var ping = new Ping();
            _logger.Debug("Sending ping to {0}", host);

            var reply = ping.Send(host);
            return new PingResponse(reply);
        }

        public static PingResponse Ping(IPAddress address) => Ping(address.ToString());
    }
}
