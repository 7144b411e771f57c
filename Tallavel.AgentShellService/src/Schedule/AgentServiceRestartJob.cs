/*
 * Quartz job that restarts the installed Windows service. When the service is Running, it stops it
 * and waits, then starts it and waits for Running. Both waits share one sixty-second budget.
 */
using System.Diagnostics.CodeAnalysis;
using Quartz;
using System.ServiceProcess;
using System;
using System.Threading.Tasks;
using NLog;
using System.Runtime.Remoting.Contexts;

namespace Tallavel.AgentShellService.Schedule
{
    /// <summary>
    /// DisallowConcurrentExecution stops Quartz from running a second instance of this job while
    /// one is still running.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [DisallowConcurrentExecution]
    public class AgentServiceRestartJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const int TIMEOUT_MILLISECONDS = 60000;

        public Task Execute(IJobExecutionContext context)
        {
            using ServiceController serviceController = new ServiceController("Tallavel Agent Shell Service");
            // If the service is in any other state, such as Stopped or StartPending, the job does
            // nothing.
            if (serviceController.Status.Equals(ServiceControllerStatus.Running))
            {
                try
                {
                    _logger.Error("Restarting Agent Shell service. This restart should not happen from within the service, there's something wrong with the restart task.");
                    int startTickCount = Environment.TickCount;

                    TimeSpan timeout = TimeSpan.FromMilliseconds(TIMEOUT_MILLISECONDS);

                    serviceController.Stop();
                    serviceController.Refresh();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    int stopTickCount = Environment.TickCount;
                    // The start wait gets whatever the stop left of the minute. If stopping took
                    // 15000 ms, the start wait is 45000 ms.
                    timeout = TimeSpan.FromMilliseconds(TIMEOUT_MILLISECONDS - (stopTickCount - startTickCount));

                    serviceController.Start();
                    serviceController.Refresh();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch
                {
                    // Any failure here, including a WaitForStatus timeout, is logged without
                    // rethrowing, so the job still completes normally.
                    _logger.Error("Unable to restart Agent Shell service!");
                }
            }
            return Task.CompletedTask;
        }
    }
}
