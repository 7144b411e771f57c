/*
 * Quartz job that starts an agent heartbeat on each firing, once the global store has a non-empty
 * Guid. It takes the shared static Mutex as a Monitor lock, waiting up to two seconds, then starts
 * the heartbeat with HeartbeatTimeout. The lock is released in the finally block; if it isn't
 * obtained, the run is logged and skipped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using NLog;
using Quartz;

using Tallavel.ConnectivityModule.Utilities;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.ConnectivityModule.Schedules
{
	[ExcludeFromCodeCoverage]
	[DisallowConcurrentExecution]
	public class ConnectivityHeartbeatJob : IJob
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool FirstRun { get; private set; }
        public static bool IsPaused { get; private set; }

        /// <summary>
        /// 7 times the normal HttpTimeout value
        /// </summary>
        public static TimeSpan HeartbeatTimeout
        {
            // With an HttpTimeout of one minute this gives seven minutes.
            get { return HttpHelper.HttpTimeout.Multiply(7); }
        }
        public static Mutex Mutex { get; private set; }

        
        static ConnectivityHeartbeatJob()
        {
            FirstRun = true;
            Mutex = new Mutex();
        }

		public Task Execute(IJobExecutionContext context)
		{
            // Skips the run until a global store exists with an assigned Guid.
            if (GlobalStore.Instance == null || GlobalStore.Instance.Guid == Guid.Empty)
                return Task.CompletedTask;
            try
            {
                _logger.Info("Connectivity Heartbeat Starting");
                // Waits at most 2000 ms for the lock; the return inside this block still releases
                // it in finally.
                if (Monitor.TryEnter(Mutex, 2000))
                {
                    AgentApi.Default.StartHeartbeatAsync(true, null, null, true, HeartbeatTimeout);
                    return Task.CompletedTask;
                }
                _logger.Warn("Skipping scheduled Connectivity Heartbeat since we couldn't get lock the schedules mutex");
            }
            finally
            {
                _logger.Info("Connectivity Heartbeat Finished");
                // Needed because a failed TryEnter leaves the lock unheld, and Monitor.Exit on an
                // unheld lock throws SynchronizationLockException.
                if (Monitor.IsEntered(Mutex))
                {
                    Monitor.Pulse(Mutex);
                    Monitor.Exit(Mutex);
                }
            }
            return Task.CompletedTask;
		}
	}
}
