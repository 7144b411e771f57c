using NLog;
using Quartz;
using Tallavel.Utilities.Api;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavel.Scheduler
{
    /// <summary>
    /// An <see cref="IJob" /> implementation that requests installation updates.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class AutoUpdateJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan _maxWait = TimeSpan.FromSeconds(1);
        private static readonly ManualResetEvent _firstRunWaitHandle = new ManualResetEvent(false);

        public static Mutex Mutex { get; set; }

        public static WaitHandle FirstRunWaitHandle => _firstRunWaitHandle;

        static AutoUpdateJob()
        {
            Mutex = new Mutex();
        }

        /// <summary>
        /// Waits at most one second for the shared lock. If another holder keeps it longer, this
        /// run is skipped and only logged, not retried.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            if (Monitor.TryEnter(Mutex, _maxWait))
            {
                try
                {
                    InstallationApi.RequestUpdates();
                }
                finally
                {
                    // In finally, so a failed run still frees the lock. Nothing in this class
                    // resets the handle, so after the first run, waiters on FirstRunWaitHandle
                    // return at once.
                    Monitor.Pulse(Mutex);
                    Monitor.Exit(Mutex);
                    _firstRunWaitHandle.Set();
                    _logger.Debug("Auto Update job is finished");
                }
            }
            else
            {
                _logger.Info("The autoupdate job could not execute since it was already locked");
            }
            return Task.CompletedTask;
        }
    }
}
