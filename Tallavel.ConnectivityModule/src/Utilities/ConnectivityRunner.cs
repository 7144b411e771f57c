/*
 * Checks whether an endpoint answers, by ICMP ping or by HTTP GET, and reports either outcome as a
 * SweepResult built on IPStatus. Ping hands the network work to the replaceable Pinger delegate,
 * which defaults to DefaultPinger. Request adds a scheme when one is missing and times the GET.
 * Both catch every exception and return a failed result with ResponseTime -1 instead of throwing.
 */
using Tallavel.ConnectivityModule.Storage;
using Tallavel.Utilities;
using System;
using System.Net.NetworkInformation;
using NLog;
using System.Diagnostics.CodeAnalysis;
using Tallavel.Utilities.Api;

namespace Tallavel.ConnectivityModule.Utilities
{
    public enum ConnectivityTypes
    {
        Ping,
    }

    public class SweepResult
    {
        public string[] IpAddresses { get; set; }
        public string Target { get; set; }
        public int ResponseTime { get; set; }
        /// <summary>
        /// Derived from Status, so setting Status is the only way to mark a probe as succeeded.
        /// </summary>
        public bool Success
        {
            get { return Status == IPStatus.Success; }
        }
        /// <summary>
        /// Request reuses this type too, so HTTP outcomes are expressed only as Success or
        /// TimedOut.
        /// </summary>
        public IPStatus Status { get; set; }
    }

    public interface IConnectivityRunner
    {
        SweepResult Ping(string url);
        SweepResult Request(string url);
    }

    public class ConnectivityRunner : IConnectivityRunner
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        [ExcludeFromCodeCoverage]
        public static void DefaultPinger(SweepResult result, string url)
        {
            using var pinger = new Ping();
            var reply = pinger.Send(url);

            result.Status = reply.Status;
            // Records the address the reply came from, as a one-element array.
            result.IpAddresses = new[] {reply.Address.ToString()};
            if (result.Status == IPStatus.Success)
            {
                result.ResponseTime = (int)reply.RoundtripTime;
            }
            else
            {
                result.ResponseTime = -1;
                _logger.Debug("Could not reach endpoint {0}, got status {1}", url, result.Status.ToString());
            }
        }

        public SweepResult Ping(string url)
        {
            var result = new SweepResult()
            {
                Target = url
            };
            try
            {
                // Pinger fills Status, IpAddresses and ResponseTime on the shared result. Target
                // is set beforehand, so it survives a throw.
                Pinger(result, url);
            }
            catch (Exception)
            {
                _logger.Debug("Could not reach endpoint {0}", url);
                result.ResponseTime = -1;
                result.Status = IPStatus.IcmpError;
            }
            return result;
        }

        public SweepResult Request(string url)
        {
            var result = new SweepResult();
            var patchedUrl = PatchUrl(url);
            result.Target = patchedUrl;
            try
            {
                DateTime start = DateTime.Now;
                var message = HttpHelper.HttpGet(patchedUrl, null, "text/html", false);
                result.ResponseTime = (int)(DateTime.Now - start).TotalMilliseconds;
                // A non-success HTTP status code becomes TimedOut, so Success is false, but the
                // measured ResponseTime is kept rather than set to -1.
                result.Status = message.IsSuccessStatusCode ? IPStatus.Success : IPStatus.TimedOut;
            }
            catch (Exception exception)
            {
                TelemetryApi.Instance.SendException(exception);
                _logger.Error(exception, "Could not request endpoint {0}", patchedUrl);
                result.ResponseTime = -1;
                result.Status = IPStatus.TimedOut;
            }
            return result;
        }

        private string PatchUrl(string url)
        {
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                return url;
            }
            return "http://" + url;
        }

        /// <summary>
        /// Public and assignable, so the ICMP step that Ping runs can be swapped out. Ping catches
        /// any exception it throws.
        /// </summary>
        public Action<SweepResult, string> Pinger = DefaultPinger;
    }
}
