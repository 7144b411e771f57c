/*
 * Sends error reports to the server as one "agent_error" JSON API entry posted to the agent errors
 * endpoint, through a single shared Instance. The Exception overload splits an exception into its
 * message, stack trace and type name and passes them to the string overload, which builds and
 * sends the request. Reporting can be switched off and on for an instance; ResetTelemetryApi swaps
 * in a fresh instance that is already running. Failures are logged as warnings and come back as
 * false.
 */
using NLog;
using Tallavel.Storage;
using Tallavel.Utilities.JSON;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Tallavel.Utilities.Api
{
    public class TelemetryApi
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Held per instance, so StopErrorReports on one instance does not carry over after
        /// ResetTelemetryApi replaces it.
        /// </summary>
        private bool _isRunning;

        // Set while this thread sends a report, so a failure in sending it is not reported again.
        [ThreadStatic]
        private static bool _isSending;

        const string TELEMETRY_URL = "api/agent/agent_errors";

        public static TelemetryApi Instance { get; private set; }

        /// <summary>
        /// Runs before the class is first used, so Instance is never null and starts with reporting
        /// on.
        /// </summary>
        static TelemetryApi()
        {
            Instance = new TelemetryApi()
            {
                _isRunning = true
            };
        }

        public static void ResetTelemetryApi()
        {
            Instance = new TelemetryApi()
            {
                _isRunning = true
            };
        }

        public bool SendException(Exception ex)
        {
            if (!_isRunning) { return false; }

            try
            {
                // A null exception throws here; the catch below logs a warning and the method
                // returns false.
                return SendException(ex.Message, ex.StackTrace, ex.GetType().ToString());
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Could not send error report to server!");
            }

            return false;
        }

        public bool SendException(string message, string stackTrace, string exceptionType)
        {
            // A report started from inside another report on the same thread returns false at once
            // instead of sending.
            if (!_isRunning || _isSending) { return false; }

            try
            {
                _isSending = true;
                _logger.Info("Sending up error: {0}", message);
                var errorEntry = new JsonApiEntry("agent_error", "agent");
                // Null fields are replaced with placeholder text, so every attribute carries a
                // string.
                errorEntry.SetAttribute("exception_name", message ?? "No error message");
                errorEntry.SetAttribute("stack_trace", stackTrace ?? "No stack trace");
                errorEntry.SetAttribute("exception_class", exceptionType ?? "No exception type");
                // The version comes from GlobalStore, not from InstallationApi.GetVersion.
                errorEntry.SetAttribute("agent_version", GlobalStore.Instance.Version.ToString());

                var objects = new List<JsonApiEntry>()
                {
                    errorEntry
                };

                // Success depends only on the HTTP status code; exceptions from the request fall
                // through to the catch below.
                bool result = AgentApi.Default.SendSingleRequest(TELEMETRY_URL, objects).IsSuccessStatusCode;

                if (!result)
                {
                    _logger.Warn("Could not send error report to the server!");
                }

                return result;
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Could not send error report to the server: ");
            }
            finally
            {
                // Cleared on every exit, including exceptions, so later reports from this thread
                // are not blocked.
                _isSending = false;
            }

            return false;
        }

        /// <summary>
        /// You probably don't want to run this, but it's useful as a killswitch
        /// </summary>
        public void StopErrorReports()
        {
            _isRunning = false;
        }

        /// <summary>
        /// You probably don't want to run this, but it's useful to toggle it on later
        /// </summary>
        public void StartErrorReports()
        {
            _isRunning = true;
        }
    }
}
