using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.JSON;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// Heartbeats against the stand-in agent server (stubs/agent_server.py) over https on localhost;
    /// its certificate must be trusted first (stubs/make_server_cert.sh).
    /// </summary>
    [Collection("GlobalStore")]
    public class AgentApiTests : IDisposable
    {
        private const string SITE_KEY = "site-key";
        private static readonly List<long> _ran = new List<long>();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent_api_tests_" + Guid.NewGuid().ToString("N"));
        private readonly GlobalStore _store;
        private Process _server;

        public AgentApiTests()
        {
            _store = new GlobalStore(Path.Combine(_dir, "config.json"));
            GlobalStore.Instance = _store;
            _store.Key = SITE_KEY;
            _store.Version = new Version(1, 0, 0, 0);
            _store.RegisterListener();
            _ran.Clear();
            CommandRunner.Register("agent_api_tests", "ping", command => _ran.Add(command.Id));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _store.RemoveRegistryKey();
            GlobalStore.Instance = null;
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit();
            }
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Heartbeat_RegistersAnAgentWithoutGuidAndKeepsTheGuid()
        {
            StartServer();

            Assert.True(Beat());
            Assert.True(Beat());

            var guid = ((JObject)State()["agents"]).Properties().Single().Name;
            Assert.Equal(guid, _store.Guid.ToString());
            Assert.Single(Requests("api/agent/register"));
            Assert.All(Requests("api/agent/heartbeat"), request => Assert.Equal(guid, (string)request["body"]["meta"]["uuid"]));
        }

        [Fact]
        public void Heartbeat_RunsAQueuedCommandOnce()
        {
            StartServer("{'commands': [{'id': 7, 'verb': 'agent_api_tests:ping'}]}");

            Assert.True(Beat());
            Assert.True(Beat());

            Assert.Equal(new[] { 7L }, _ran);
        }

        [Fact]
        public void Heartbeat_NewConfigurationVersionIsFetchedAndReachesTheListeners()
        {
            StartServer("{'configuration': {'agent_config': {'version': 3, 'heartbeatPeriod': 120000}}}");

            Assert.True(Beat());
            Assert.True(Beat());

            Assert.Equal(120000, _store.HeartbeatPeriod);
            Assert.Equal(3, _store.ConfigurationVersion);
            Assert.Single(Requests("api/agent/configuration"));
        }

        [Fact]
        public void Heartbeat_WrongSiteKeyIsRefusedAndRegistrationIsTriedAgain()
        {
            StartServer();
            _store.Key = "wrong-key";

            Assert.False(Beat());
            Assert.False(Beat());
            Assert.False(_store.HasGuid);
            Assert.Equal(2, _store.GuidFailureCount);

            _store.Key = SITE_KEY;
            Assert.True(Beat());
            Assert.True(_store.HasGuid);
            Assert.Equal(3, Requests("api/agent/register").Count);
        }

        [Fact]
        public void Heartbeat_AnswerWithoutVersionIsNotActedOn()
        {
            StartServer("{'configuration': {'agent_config': {'heartbeatPeriod': 120000}}, 'commands': [{'id': 8, 'verb': 'agent_api_tests:ping'}]}");
            _store.ConfigurationVersion = 3;

            Assert.False(Beat());

            Assert.Empty(_ran);
            Assert.Equal(3, _store.ConfigurationVersion);
            Assert.Empty(Requests("api/agent/configuration"));
        }

        [Fact]
        public void Heartbeat_RefusedForAnUnknownGuidRegistersAgain()
        {
            StartServer();
            var unknown = Guid.NewGuid();
            _store.Guid = unknown;

            Assert.False(Beat());
            Assert.False(_store.HasGuid);

            Assert.True(Beat());
            Assert.NotEqual(unknown, _store.Guid);
        }

        [Fact]
        public void Heartbeat_UnreachableServerKeepsTheQueuedPayloadForTheNextHeartbeat()
        {
            var guid = Guid.NewGuid();
            _store.Guid = guid;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _store.BaseUrl = "https://localhost:" + port + "/";
            AgentApi.Default.AddHeartbeatPayload(new JsonApiEntry("command", "agent", "5"));

            Assert.False(Beat());

            StartServer("{'agents': {'" + guid + "': {}}}", port);
            Assert.True(Beat());
            Assert.True(Beat());

            var heartbeats = Requests("api/agent/heartbeat");
            Assert.Equal("5", (string)heartbeats[0]["body"]["data"][1]["id"]);
            Assert.Single(heartbeats[1]["body"]["data"]);
        }

        #region Helpers

        private static bool Beat()
        {
            return AgentApi.Default.StartHeartbeatAsync(true, null, null, true, TimeSpan.FromSeconds(30));
        }

        private string StatePath => Path.Combine(_dir, "state.json");

        private JObject State() => JObject.Parse(File.ReadAllText(StatePath));

        private IList<JObject> Requests(string endpoint)
        {
            var log = StatePath + ".log";
            return (File.Exists(log) ? File.ReadAllLines(log) : new string[0]).Select(JObject.Parse)
                .Where(request => ((string)request["path"]).EndsWith(endpoint)).ToList();
        }

        /// <summary>
        /// Starts the stand-in with a state of SITE_KEY and configuration version 0, whose top-level
        /// keys the given ones replace, and points the agent at it.
        /// </summary>
        private void StartServer(string state = "{}", int port = 0)
        {
            var json = JObject.Parse("{'site_key': '" + SITE_KEY + "', 'configuration': {'agent_config': {'version': 0}}}");
            foreach (var property in JObject.Parse(state).Properties())
            {
                json[property.Name] = property.Value;
            }
            File.WriteAllText(StatePath, json.ToString());
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "agent_server.py")))
            {
                root = root.Parent;
            }

            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root.FullName, "stubs", "agent_server.py")}\" --state \"{StatePath}\" --port {port} --stop-on-eof")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            var listening = _server.StandardOutput.ReadLine();
            Assert.NotNull(listening);
            _store.BaseUrl = listening.Substring("listening on ".Length);
        }

        #endregion
    }
}
