/*
 * Keeps a shared list of connectivity targets and checks each one through a replaceable runner,
 * using an HTTP request or a ping depending on its protocol. It then folds the stored results into
 * one average response time per target and sends them to the agent API. Configuration payloads set
 * the sweep frequency and replace the target list. Sweep is the polling entry point: it checks,
 * stores, reports and saves, in that order. Every store access takes Store.StoreLock, and the
 * nested takes by methods that call each other work because C# lock is reentrant on the same
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Tallavel.ConnectivityModule.Storage;
using Tallavel.Exceptions;
using Tallavel.Scheduler;
using Tallavel.Storage;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.JSON;
using Convert = System.Convert;

namespace Tallavel.ConnectivityModule.Utilities
{
    public static class ConnectivityApi
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lower bound for the sweep frequency; a configured value of 5000 ms becomes 10000 ms.
        /// </summary>
        private const int MIN_FREQUENCY_MILLISECONDS = 10000;

        private static ConnectivityStore Store => ConnectivityStore.Instance;
        
        /// <summary>
        /// Settable so another runner can replace the default one that the static constructor
        /// assigns.
        /// </summary>
        public static IConnectivityRunner Runner { get; set; }

        static ConnectivityApi()
        {
            Runner = new ConnectivityRunner();
        }
        
        #region Interface Method Calls
        /// <summary>
        /// Returns false and leaves the list unchanged when List.Contains, using the entry type's
        /// equality, already finds the entry.
        /// </summary>
        public static bool AddUrl(ConnectivityEntry entry)
        {
            lock (Store.StoreLock)
            {
                if (Store.UrlList.Contains(entry))
                    return false;
                Store.UrlList.Add(entry);
            }
            return true;
        }

        public static ConnectivityResult PingUrl(ConnectivityEntry entry)
        {
            var pingResult = Runner.Ping(entry.Target);
            return new ConnectivityResult(entry, pingResult );
        }

        public static ConnectivityResult RequestUrl(ConnectivityEntry entry)
        {
            var requestResult = Runner.Request(entry.Target);
            return new ConnectivityResult(entry, requestResult);
        }

        /// <summary>
        /// Protocol matching is case-sensitive: "HTTP" sends a request, while "ICMP", null or empty
        /// sends a ping. Any other value adds no result, so the returned list can be shorter than
        /// UrlList.
        /// </summary>
        public static IList<ConnectivityResult> SweepUrls()
        {
            lock (Store.StoreLock)
            {
                var resultList = new List<ConnectivityResult>();
                foreach (var url in Store.UrlList)
                {
                    switch (url.Protocol)
                    {
                        case "HTTP":
                            resultList.Add(RequestUrl(url));
                            break;
                        case "ICMP":
                        case null:
                        case "":
                            resultList.Add(PingUrl(url));
                            break;
                    }
                }

                return resultList;
            }
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if two entries share the same Target,
        /// rather than removing either one.
        /// </summary>
        public static bool RemoveUrl(string url)
        {
            lock (Store.StoreLock)
            {
                var urlEntryForRemoval = Store.UrlList.SingleOrDefault(entry => entry.Target == url );
                if (urlEntryForRemoval == null)
                    return false;
                Store.UrlList.Remove(urlEntryForRemoval);
                return true;
            }
        }
        #endregion
        #region Ping Result Build Methods
        /// <summary>
        /// Builds one entry per target id that is still in UrlList, summing its non-negative
        /// response times and then dividing by their count. A value of -1 acts as a failed check.
        /// For id 7 with results -1, 100, 200: the -1 is stored first, 100 replaces it with the
        /// count still at 1, and 200 makes the sum 300 with a count of 2, giving 150.
        /// </summary>
        public static IList<JsonApiEntry> BuildPingResults()
        {
            _logger.Debug("Formatting the ConnDash results payload...");
            var pingResultsList = new List<JsonApiEntry>();
            var idResponseTimeCount = new Dictionary<int, int>();

            lock (Store.StoreLock)
            {
                foreach (var results in Store.Results)
                    foreach (var result in results.Value)
                    {
                        // Looks up an existing blob by target id, so each id gets at most one
                        // entry in the payload.
                        var pingResultsBlob = pingResultsList.Find(pingBlob => (int) pingBlob["conn_dash_target_id"] == result.Entry.Id);
                        // if no pingResultsBlob Exists
                        if (pingResultsBlob == null)
                        {
                            var newResultBlob = new JsonApiEntry
                            {
                                Attributes = new Dictionary<string, object>
                                {
                                    { "conn_dash_target_id", result.Entry.Id }, 
                                    { "response_time", result.ResponseTime }
                                }
                            };

                            // Results for ids no longer in UrlList create no blob, so every later
                            // result for that id also comes here and is dropped.
                            if (Store.UrlList.Any(a => a.Id == result.Entry.Id))
                            {
                                // create a new entry for our pingResultsList.
                                idResponseTimeCount[result.Entry.Id] = 1;
                                pingResultsList.Add(newResultBlob);
                            }

                        }
                        else
                        {
                            // A stored failure is overwritten by the next result without counting
                            // it. A later -1 after a real time is neither summed nor counted.
                            if ((int) pingResultsBlob["response_time"] == -1)
                                pingResultsBlob["response_time"] = result.ResponseTime;
                            else if (result.ResponseTime >= 0)
                            {
                                // collect and aggregate our response time data for our result.
                                pingResultsBlob["response_time"] = (int) pingResultsBlob["response_time"] + result.ResponseTime;
                                idResponseTimeCount[result.Entry.Id] += 1;
                            }
                        }
                    }

                // Ids with a count of 1 already hold their single time; larger sums are divided
                // with integer division, so 301/2 gives 150.
                foreach (var count in idResponseTimeCount)
                {
                    if(count.Value <= 1)
                        continue;
                    
                    var aggregatePingResultEntry = pingResultsList.Find(entry => (int) entry["conn_dash_target_id"] == count.Key);

                    // Skips an id that has no blob or that still holds the -1 failure value.
                    if(aggregatePingResultEntry == null || (int) aggregatePingResultEntry["response_time"] == -1)
                        continue;
                    
                    aggregatePingResultEntry["response_time"] =
                        (int) aggregatePingResultEntry["response_time"] / count.Value;
                }
            }

            _logger.Debug("Formatting complete!");
            return pingResultsList;
        }

        /// <summary>
        /// Holds the lock across the build and the send, so the store cannot change while the
        /// payload goes out. An unreachable endpoint yields false; other exceptions from the send
        /// reach the caller.
        /// </summary>
        public static bool ReportPingResults()
        {
            lock (Store.StoreLock)
            {
                IList<JsonApiEntry> pingBlobList = BuildPingResults();

                try
                {
                    var apiResponse = AgentApi.Default.SendConnDashResults(pingBlobList);

                    return apiResponse.IsSuccessStatusCode;
                }
                catch (EndpointUnreachableException)
                {
                    return false;
                }
            }
        }
        #endregion
        #region Configuration Methods
        /// <summary>
        /// The payload's Value is read as milliseconds and clamped to the minimum. The schedule is
        /// updated only if the trigger already exists. Recording the global configuration version
        /// lets Sweep stop treating the module as unconfigured.
        /// </summary>
        public static void SetBaseConfiguration(dynamic payload)
        {
            lock (Store.StoreLock)
            {
                int freq = Math.Max(Convert.ToInt32(payload.Value), MIN_FREQUENCY_MILLISECONDS);

                // update schedule if needed
                if (ScheduleManager.ScheduleTriggerExists("ts_connectivity"))
                    ScheduleManager.UpdateSchedule("ts_connectivity", TimeSpan.FromMilliseconds(freq), true, default(TimeSpan));

                Store.Frequency = freq;
                Store.ConfigVersion = GlobalStore.Instance.ConfigurationVersion;

                Store.Save();
            }
        }
        
        /// <summary>
        /// Store.Clear runs before the payload is parsed, so a payload that fails partway leaves
        /// only the entries added before the failure. A JArray supplies several targets; anything
        /// else is read as a single object.
        /// </summary>
        public static void SetTargetConfiguration(dynamic payload)
        {
            lock (Store.StoreLock)
            {
                Store.Clear();

                if (payload is JArray)
                {
                    // loop through the payload and populate the entry list with new entries;
                    foreach (dynamic urlEntry in (IEnumerable<dynamic>) payload)
                    {
                        _logger.Info("Adding a new url entry for the conndash store: " + urlEntry["target"].Value);
                        ConnectivityEntry entry = new ConnectivityEntry
                        { 
                            Id = Convert.ToInt32(urlEntry["id"].Value),
                            Target = Convert.ToString(urlEntry["target"].Value),
                            Threshold = urlEntry["threshold"] == null ? 1000 : Convert.ToInt32(urlEntry["threshold"].Value),
                            Protocol = urlEntry["protocol"] == null ? ConnectivityEntry.PROTOCOL_ICMP : Convert.ToString(urlEntry["protocol"].Value)
                        };
                        // Goes through AddUrl, so a payload entry that Contains finds equal to an
                        // earlier one is skipped.
                        AddUrl(entry);
                    }
                }
                else
                {
                    _logger.Info("Adding a new url entry for the conndash store: " + payload["target"].Value);
                    ConnectivityEntry entry = new ConnectivityEntry
                    {
                        Id = Convert.ToInt32(payload["id"].Value),
                        Target = Convert.ToString(payload["target"].Value),
                        Threshold = payload["threshold"] == null ? 1000 : Convert.ToInt32(payload["threshold"].Value),
                        Protocol = payload["protocol"] == null ? ConnectivityEntry.PROTOCOL_ICMP : Convert.ToString(payload["protocol"].Value)
                    };

                    AddUrl(entry);
                }

                Store.Save();
            }
        }
        #endregion

        #region Entry Point for Connectivity Polling/Sweeps
        
        /// <summary>
        /// Returns null instead of results when the module has no config version yet or has no
        /// targets. Both checks run before the lock is taken.
        /// </summary>
        public static IList<ConnectivityResult> Sweep()
        {
            if (ConnectivityStore.Instance.ConfigVersion == -1)
            {
                // Resetting the global version to 0 is what, per the warning below, makes the next
                // heartbeat request a config.
                GlobalStore.Instance.ConfigurationVersion = 0;
                _logger.Warn("No config has been requested yet, queuing up the next heartbeat to request a config.");
                return null;
            }

            if(ConnectivityStore.Instance.UrlList.Count == 0)
            {
                _logger.Info("Ignoring a conndash sweep, since no urls are set");
                return null;
            }
            
			lock (Store.StoreLock)
			{
				var results = SweepUrls();
				// Results are stored before reporting so that BuildPingResults includes this sweep
				// in the averages.
				Store.AddResult(results.ToArray());
				// The report's success flag is ignored; results are saved and returned whether or
				// not the send succeeded.
				ReportPingResults();
				Store.Save();
				return results;
			}
        }
        #endregion
    }
}
