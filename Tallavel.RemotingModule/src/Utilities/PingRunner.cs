/*
 * Ping sender with retries, behind an abstract base so a different sender can be substituted, as
 * RemoteSystem does through its settable PingRunner property.
 */
using System.Net.NetworkInformation;

namespace Tallavel.RemotingModule.Utilities {
    
    public abstract class AbstractPingRunner {

        protected const int RETRY_COUNT = 3;
        protected const int TIMEOUT = 5000;

        public abstract PingReply Send(string host);
        public abstract PingReply Send(string host, int retryCount, int timeout);
    }

    public class PingRunner : AbstractPingRunner {
        
        public override PingReply Send(string host) {
            return Send(host, RETRY_COUNT, TIMEOUT);
        }

        public override PingReply Send(string host, int retryCount, int timeout) {
            PingReply response = null;
            
            using (var ping = new Ping()) {
                // The loop stops at the first reply of any status, so only thrown PingExceptions
                // cause a retry. Because it runs while retryCount >= 0, there are retryCount + 1
                // attempts: 0 gives one try, and the default of 3 gives up to four. If every
                // attempt throws, the result is null. A timeout of zero or less uses the default
                // ping timeout.
                while (response == null && retryCount >= 0) {
                    try {
                        response = timeout <= 0 ? ping.Send(host) : ping.Send(host, timeout);
                    } catch (PingException) {
                        
                    } finally {
                        retryCount--;
                    }
                }
            }
            
            return response;
        }
    }
}
