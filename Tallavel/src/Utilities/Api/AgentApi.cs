using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using Tallavel.Exceptions;
using Tallavel.Modules;
using Tallavel.Scheduler;
using Tallavel.Storage;
using Tallavel.Utilities.JSON;

namespace Tallavel.Utilities.Api
{
    /// <summary>
    /// Talks to the agent server: registration, heartbeats and what their answers ask for, and the
    /// single requests that the telemetry and the modules send. Every request is a JSON:API body
    /// wrapped by JsonPayloadWrapper and posted to BaseUrl + its endpoint.
    /// </summary>
    public class AgentApi
    {
        #region Constants

        /// <summary>
        /// The name of the heartbeat's schedule, which keeps running while the server has the agent disabled.
        /// </summary>
        public const string HEARTBEAT_SCHEDULE_NAME = "heartbeat";

        private const string KPI_PING_TYPE = "kpi_ping";
        private static readonly TimeSpan WAIT_LOOP_DELAY = TimeSpan.FromSeconds(1);

        #endregion

        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static AgentApi _default;

        private readonly object _heartbeatSyncLock = new object();
        private readonly List<HeartbeatPayload> _heartbeatPayloads = new List<HeartbeatPayload>();
        private HeartbeatResponse _lastResponse;
        private bool _schedulesPaused;

        #endregion

        public static AgentApi Default => _default ?? (_default = new AgentApi());

        #region Properties

        public int TotalDeviceCount { get; set; }

        public int CurrentDeviceIndex { get; set; }

        #endregion

        public AgentApi()
        {
            ApiTypeManager.Default.RegisterEndpoint(new ApiEndpointConfiguration(AgentTypes.Register, "api/agent/register", "register"));
            ApiTypeManager.Default.RegisterEndpoint(new ApiEndpointConfiguration(AgentTypes.Heartbeat, "api/agent/heartbeat", "heartbeat"));
            ApiTypeManager.Default.RegisterEndpoint(new ApiEndpointConfiguration(AgentTypes.Configuration, "api/agent/configuration", "configuration"));
        }

        #region Requests

        /// <summary>
        /// Posts the entries to BaseUrl + relativeEndpoint. Throws EndpointUnreachableException when
        /// the server can't be reached; reports nothing itself, so a failed error report ends there.
        /// </summary>
        public HttpResponseMessage SendSingleRequest(string relativeEndpoint, IList<JsonApiEntry> entries)
        {
            var data = entries.Select(entry => entry.ToJsonStruct(null, false)).ToList();
            return Post(ApiTypeManager.Default.BaseUrl + relativeEndpoint, ApiTypeManager.Default.Wrap(new Dictionary<string, object> { { "data", data } }));
        }

        public HttpResponseMessage SendConnDashResults(IList<JsonApiEntry> entries)
        {
            ApiEndpointConfiguration endpoint;
            lock (ApiTypeManager.Default.EndpointsSyncLock)
            {
                endpoint = ApiTypeManager.Default.Types.Values.FirstOrDefault(type => type.TypeName == KPI_PING_TYPE);
            }

            if (endpoint == null)
            {
                throw new EndpointUnreachableException("No endpoint is registered for {0}", KPI_PING_TYPE);
            }

            return SendSingleRequest(endpoint.Endpoint, entries);
        }

        /// <summary>
        /// Queues an entry that goes out with the next heartbeat the server answers.
        /// </summary>
        public void AddHeartbeatPayload(JsonApiEntry entry)
        {
            lock (_heartbeatPayloads)
            {
                _heartbeatPayloads.Add(new HeartbeatPayload(entry));
            }
        }

        #endregion

        #region Heartbeat

        /// <summary>
        /// Sends a heartbeat, registering first when the agent has no Guid and register is set, and
        /// acts on the answer when processResponse is set. Returns when the heartbeat is done or the
        /// timeout has passed: true when the server answered it.
        /// </summary>
        public bool StartHeartbeatAsync(bool register, Action<HeartbeatResponse> onSuccess, Action<Exception> onFailure, bool processResponse, TimeSpan timeout)
        {
            var heartbeat = Task.Run(() => Heartbeat(register, onSuccess, onFailure, processResponse));
            if (heartbeat.Wait(timeout))
            {
                return heartbeat.Result;
            }

            _logger.Warn("The heartbeat did not finish within {0}", timeout);
            return false;
        }

        /// <summary>
        /// The agent's own entry (OperatingSystem "Windows") with the version and download that the
        /// last heartbeat answer offered; waits up to maxWaitLoops seconds for a first answer.
        /// </summary>
        public static IList<ModuleVersionInformation> GetModuleListFromServer(int maxWaitLoops)
        {
            for (var loop = 0; Default._lastResponse == null && loop < maxWaitLoops; loop++)
            {
                Thread.Sleep(WAIT_LOOP_DELAY);
            }

            var modules = new List<ModuleVersionInformation>();
            var answer = Default._lastResponse;
            if (answer != null)
            {
                modules.Add(new ModuleVersionInformation(InstallationApi.OS_UPDATE_ID, answer.AgentShellDownloadUrl, answer.AgentShellVersion));
            }

            return modules;
        }

        private bool Heartbeat(bool register, Action<HeartbeatResponse> onSuccess, Action<Exception> onFailure, bool processResponse)
        {
            lock (_heartbeatSyncLock)
            {
                try
                {
                    var store = GlobalStore.Instance;
                    if (!store.HasGuid && !(register && Register()))
                    {
                        return false;
                    }

                    List<HeartbeatPayload> payloads;
                    lock (_heartbeatPayloads)
                    {
                        payloads = _heartbeatPayloads.ToList();
                    }

                    var heartbeat = new JsonApiEntry("heartbeat", "agent");
                    heartbeat.SetAttribute("configuration_version", store.ConfigurationVersion);
                    heartbeat.SetAttribute("agent_version", store.Version?.ToString());
                    heartbeat.SetAttribute("total_device_count", TotalDeviceCount);
                    heartbeat.SetAttribute("current_device_index", CurrentDeviceIndex);
                    var data = new List<object> { heartbeat.ToJsonStruct(null, false) };
                    data.AddRange(payloads.Select(payload => payload.Payload.ContainsKey("data") ? payload.Payload["data"] : payload.Payload));

                    var response = Post(ApiTypeManager.Default.GetHttpEndpoint(AgentTypes.Heartbeat), ApiTypeManager.Default.Wrap(new Dictionary<string, object> { { "data", data } }));
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            // The server no longer knows this agent: the next heartbeat registers it again.
                            store.InvalidateGuid();
                            store.Save();
                        }
                        throw new EndpointUnreachableException("The server refused the heartbeat: {0}", (int)response.StatusCode);
                    }

                    lock (_heartbeatPayloads)
                    {
                        _heartbeatPayloads.RemoveAll(payloads.Contains);
                    }

                    var json = JObject.Parse(response.Content.ReadAsStringSync());
                    if (json.SelectToken("data.version") == null)
                    {
                        throw new FormatException("The heartbeat answer carries no version");
                    }

                    var answer = new HeartbeatResponse(json);
                    _lastResponse = answer;
                    if (processResponse)
                    {
                        ProcessResponse(answer);
                    }

                    onSuccess?.Invoke(answer);
                    return true;
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "An error was encountered while sending the heartbeat:");
                    onFailure?.Invoke(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the site key and keeps the Guid that the server gives back.
        /// </summary>
        private bool Register()
        {
            var store = GlobalStore.Instance;
            var registered = false;
            try
            {
                var response = Post(ApiTypeManager.Default.GetHttpEndpoint(AgentTypes.Register),
                    ApiTypeManager.Default.WrapPayload("register", new Dictionary<string, object> { { "hostname", Environment.MachineName } }));
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warn("The server refused to register this agent: {0}", (int)response.StatusCode);
                    return false;
                }

                store.Guid = Guid.Parse((string)JObject.Parse(response.Content.ReadAsStringSync()).SelectToken("data.id"));
                registered = store.HasGuid;
                if (registered)
                {
                    store.WriteRegistryValues();
                }
                return registered;
            }
            finally
            {
                store.GuidFailureCount = registered ? 0 : store.GuidFailureCount + 1;
                store.Save();
            }
        }

        private void ProcessResponse(HeartbeatResponse answer)
        {
            var store = GlobalStore.Instance;
            var interval = store.HeartbeatIntervalTimeSpan;

            if (answer.ConfigurationVersion != store.ConfigurationVersion)
            {
                UpdateConfiguration(answer.ConfigurationVersion);
            }

            if (answer.Disabled != _schedulesPaused || answer.Disabled != store.Disabled)
            {
                PauseSchedules(answer.Disabled);
            }

            if (interval != store.HeartbeatIntervalTimeSpan && ScheduleManager.ScheduleTriggerExists(HEARTBEAT_SCHEDULE_NAME))
            {
                ScheduleManager.UpdateSchedule(HEARTBEAT_SCHEDULE_NAME, store.HeartbeatIntervalTimeSpan, false, store.HeartbeatIntervalTimeSpan);
            }

            CommandRunner.Run(answer.Commands);

            if (answer.Uninstall)
            {
                _logger.Warn("The server asked for this agent to be uninstalled");
                Task.Run(() => InstallationApi.Uninstall());
            }
        }

        /// <summary>
        /// Fetches the configuration, hands it to the configuration listeners and keeps its version;
        /// on failure the version stays, so the next heartbeat tries again.
        /// </summary>
        private void UpdateConfiguration(int version)
        {
            try
            {
                _logger.Info("Fetching configuration version {0}", version);
                var response = Post(ApiTypeManager.Default.GetHttpEndpoint(AgentTypes.Configuration),
                    ApiTypeManager.Default.WrapPayload("configuration", new Dictionary<string, object> { { "version", version } }));
                if (!response.IsSuccessStatusCode)
                {
                    throw new EndpointUnreachableException("The server refused the configuration request: {0}", (int)response.StatusCode);
                }

                ApiTypeManager.Default.UpdateConfigurations(JObject.Parse(response.Content.ReadAsStringSync()));
                GlobalStore.Instance.ConfigurationVersion = version;
                GlobalStore.Instance.Save();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error was encountered while fetching the configuration:");
            }
        }

        /// <summary>
        /// Disabled pauses every schedule but the heartbeat; enabled resumes them.
        /// </summary>
        private void PauseSchedules(bool disabled)
        {
            _schedulesPaused = disabled;
            GlobalStore.Instance.Disabled = disabled;
            GlobalStore.Instance.Save();

            if (!disabled)
            {
                _logger.Info("The server enabled this agent; resuming its schedules");
                ScheduleManager.ResumeAllSchedules();
                return;
            }

            _logger.Warn("The server disabled this agent; pausing every schedule but the heartbeat");
            ScheduleManager.PauseAllScheduleTriggers();
            if (ScheduleManager.ScheduleTriggerExists(HEARTBEAT_SCHEDULE_NAME))
            {
                ScheduleManager.ResumeScheduleTrigger(HEARTBEAT_SCHEDULE_NAME);
            }
        }

        #endregion

        #region Helpers

        private static HttpResponseMessage Post(string uri, IDictionary<string, object> body)
        {
            try
            {
                return HttpHelper.HttpPost(uri, body, ApiVersionManager.GetContentType());
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                throw new EndpointUnreachableException("Could not reach {0}: {1}", uri, ex.Message);
            }
        }

        #endregion
    }
}
