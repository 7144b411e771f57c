/*
 * Runs WMI select queries through WmiQueryRunner, a delegate that can be replaced and falls back
 * to DefaultQueryRunner when unset. RunWmiQuery forces the result to be counted inside its try
 * block, so query failures surface here; it then logs them, sends them to telemetry and returns
 * null, so callers must check for null.
 */
using NLog;
using Tallavel.Utilities.Api;
using System;
using System.Management;

namespace Tallavel.Utilities
{
    public static class WmiUtility
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Public and assignable, so another runner can stand in for ManagementObjectSearcher;
        /// ResetQueryRunner restores the default.
        /// </summary>
        public static Func<SelectQuery, ManagementObjectCollection> WmiQueryRunner;


        public static void ResetQueryRunner()
        {
            WmiQueryRunner = DefaultQueryRunner;
        }

        public static ManagementObjectCollection DefaultQueryRunner(SelectQuery query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                return searcher.Get();
            }
        }

        public static ManagementObjectCollection RunWmiQuery(SelectQuery query)
        {
            if (WmiQueryRunner == null)
                ResetQueryRunner();

            try
            {
                // Reading Count just below makes the collection enumerate now, so WMI errors are
                // caught here rather than when the caller iterates.
                ManagementObjectCollection collection = WmiQueryRunner(query);
                //don't let it go unevaluated
                int collectionCount = collection.Count;
                return collection;
            }
            catch (ManagementException e)
            {
                // An out-of-memory status is only logged as a warning; any other
                // ManagementException is logged as an error and sent to telemetry. Both fall
                // through to return null.
                if (e.ErrorCode.Equals(ManagementStatus.OutOfMemory))
                    _logger.Warn("Encountered an out of memory error with wmi. Not reporting this error, since we can't do anything");
                else
                {
                    _logger.Error(e, "Encountered error while running the wmi query: {0}, error: ", query.QueryString);
                    TelemetryApi.Instance.SendException(e);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Encountered error while running the wmi query: {0}, error: ", query.QueryString);
                TelemetryApi.Instance.SendException(e);
            }

            return null;
        }
        
        public static ManagementObjectCollection RunWmiQuery(string query)
        {
            if (WmiQueryRunner == null)
                ResetQueryRunner();

            try
            {
                // Building a SelectQuery from malformed text can throw; that is logged, reported
                // and answered with null, the same result as failures inside the other overload.
                return RunWmiQuery(new SelectQuery(query));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Encountered an error with the wmi query {0}, error: ", query);
                TelemetryApi.Instance.SendException(e);
                return null;
            }
        }
    }
}
