/*
 * Quartz job that prunes log dump files down to LoggingManager.MAXIMUM_LOG_DUMPS;
 * DisallowConcurrentExecution keeps runs from overlapping, and failures go to telemetry and the
 * log instead of propagating.
 */
using System.Diagnostics.CodeAnalysis;
using NLog;
using Quartz;
using System.Threading.Tasks;
using Tallavel.Utilities.Api;

namespace Tallavel.Logging
{
	[ExcludeFromCodeCoverage]
	[DisallowConcurrentExecution]
	public class LogCleanupJob : IJob
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public Task Execute(IJobExecutionContext context)
		{
			try
			{
				_logger.Info("Starting");

				LoggingManager.CleanupLogDumps(LoggingManager.MAXIMUM_LOG_DUMPS);
			}
			catch (System.Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);

				_logger.Error(ex);
			}
			// The work is synchronous, so a completed task is returned whether or not cleanup
			// threw.
			return Task.CompletedTask;
		}
	}
}
