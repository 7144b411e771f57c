/*
 * Runs the cloud inventory scan as a Quartz job that Quartz will not start twice at once, and a
 * shared static lock also serializes it with any other code that locks the same object. Under that
 * lock the full scan runs through CloudApi, and then every thread waiting on the object is woken.
 */
using System.Diagnostics.CodeAnalysis;
using NLog;
using Quartz;
using Tallavel.CloudInventoryModule.Utilities.Api;
using Tallavel.Utilities;
using System.Threading;
using System.Threading.Tasks;
using Tallavel.CloudInventoryModule.Storage;

namespace Tallavel.CloudInventoryModule.Schedule
{
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class CloudInventoryScanJob : IJob
    {
        private static readonly Logger _logger;

        public static Mutex Mutex { get; private set; }

        static CloudInventoryScanJob()
        {
            _logger = LogManager.GetCurrentClassLogger();
            Mutex = new Mutex();
        }

        public Task Execute(IJobExecutionContext context)
        {
            lock (Mutex)
            {
                // Both branches run the same full scan; HasSentData only chooses which line is
                // logged.
                if (CloudInventoryStore.Instance.HasSentData)
                {
                    _logger.Info("Running a full Cloud Inventory scan instead of a diff scan this time");
                    CloudApi.RunCloudInventoryScan();
                }
                else
                {
                    _logger.Info("Running a Cloud Inventory scan");
                    CloudApi.RunCloudInventoryScan();
                }
                
                // Threads blocked in Monitor.Wait on this object wake once the scan has returned,
                // whatever its result.
                Monitor.PulseAll(Mutex);
            }
            return Task.CompletedTask;
        }
    }
}
