/*
 * Quartz job that starts the agent heartbeat, one run at a time. Besides
 * DisallowConcurrentExecution, each run takes a Monitor lock on the static Mutex object. If the
 * lock is not free within two seconds, the run is skipped with a warning. FirstRun turns false on
 * the first run that gets the lock. FirstRunWaitHandle is set after every locked run and never
 * reset here, so anyone waiting on it is released once the first run ends.
 */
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
    /// An <see cref="IJob" /> implementation that starts an agent heartbeat.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class HeartbeatJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan _maxWait = TimeSpan.FromSeconds(2);
        private static readonly ManualResetEvent _firstRunWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// This four-minute timeout is passed to StartHeartbeatAsync.
        /// </summary>
        public static TimeSpan HeartbeatTimeout => TimeSpan.FromMinutes(4);

        public static Mutex Mutex { get; private set; }

        public static bool FirstRun { get; private set; }

        public static WaitHandle FirstRunWaitHandle => _firstRunWaitHandle;

        static HeartbeatJob()
        {
            FirstRun = true;
            Mutex = new Mutex();
        }

        public Task Execute(IJobExecutionContext context)
        {
            if (Monitor.TryEnter(Mutex, _maxWait))
            {
                try
                {
                    _logger.Info("Heartbeat Starting");
                    // Cleared before the call, so a first run that throws still counts as done.
                    FirstRun = false;
                    // The call's result is not awaited, so the lock and the catch below cover only
                    // the work done before it returns.
                    AgentApi.Default.StartHeartbeatAsync(true, null, null, true, HeartbeatTimeout);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "An error was encountered while running the heartbeat job:");
                }
                finally
                {
                    // Pulse must be called while holding the lock, so it comes before Exit. It
                    // wakes one thread blocked in Monitor.Wait on the same object.
                    Monitor.Pulse(Mutex);
                    Monitor.Exit(Mutex);
                    _firstRunWaitHandle.Set();
                    _logger.Info("Heartbeat Finished");
                }
            }
            else
            {
                _logger.Warn("Skipping scheduled heartbeat since we couldn't get lock the schedules mutex");
            }
            return Task.CompletedTask;
        }
    }
}
