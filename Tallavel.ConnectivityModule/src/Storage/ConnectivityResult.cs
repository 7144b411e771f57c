/*
 * Pairs a ConnectivityEntry with the outcome of probing it: whether it answered and how long the
 * answer took.
 */
using Tallavel.ConnectivityModule.Utilities;

namespace Tallavel.ConnectivityModule.Storage
{
    public class ConnectivityResult
    {
        public ConnectivityResult() { }

        /// <summary>
        /// ResponseTime is forced to -1 when the entry is not pingable, whatever value was passed
        /// in.
        /// </summary>
        public ConnectivityResult(ConnectivityEntry entry, bool pingable, int responseTime)
        {
            Entry = entry;
            Pingable = pingable;
            if(pingable)
            {
                ResponseTime = responseTime;
            }
            else
            {
                ResponseTime = -1;
            }
        }

        /// <summary>
        /// Copies success and response time out of the SweepResult and keeps the SweepResult
        /// itself, so its status and addresses stay reachable.
        /// </summary>
        public ConnectivityResult(ConnectivityEntry entry, SweepResult result)
        {
            SweepResult = result;
            Entry = entry;
            Pingable = result.Success;
            ResponseTime = result.ResponseTime;
        }
        public ConnectivityEntry Entry { get; set; }
        public bool Pingable { get; set; }
        public int ResponseTime { get; set; }
        public SweepResult SweepResult { get; set; }
    }
}
