using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Tallavel.ConnectivityModule;
using Tallavel.ConnectivityModule.Storage;
using Tallavel.ConnectivityModule.Utilities;
using Tallavel.Messaging;
using Tallavel.Modules;
using Tallavel.Scheduler;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using Xunit;

namespace Tallavel.Tests
{
    [Collection("GlobalStore")]
    public class ConnectivityTests : IClassFixture<ConnectivityTests.Fixture>
    {
        /// <summary>One module per process: its constructor registers the configuration listeners.</summary>
        public class Fixture : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "conn_tests_" + Guid.NewGuid().ToString("N"));
            public readonly ConnectivityDriver Driver;
            public readonly List<string[]> Requests = new List<string[]>();
            private readonly Func<string, string, string, string, HttpResponseMessage> _send = HttpHelper.Send;

            public Fixture()
            {
                Directory.CreateDirectory(Dir);
                GlobalStore.Instance = new GlobalStore(Path.Combine(Dir, "global.json")) { ConfigurationVersion = 3 };
                // Stands in for the targets' web server and the agent server.
                HttpHelper.Send = (uri, payload, type, method) =>
                {
                    lock (Requests) Requests.Add(new[] { method, uri, payload });
                    return new HttpResponseMessage(uri.EndsWith("/missing") ? HttpStatusCode.NotFound : HttpStatusCode.OK);
                };
                Driver = new ConnectivityDriver(Dir, new ModuleMetaInfo { Name = "connectivity" });
            }

            public void Dispose()
            {
                HttpHelper.Send = _send;
                GlobalStore.Instance = null;
                Directory.Delete(Dir, true);
            }
        }

        private const string Config = @"{""conn_dash_period"": 15000, ""conn_dash_targets"": [
            {""id"": 1, ""target"": ""localhost"", ""threshold"": 1000, ""protocol"": ""ICMP""},
            {""id"": 2, ""target"": ""http://localhost:9/ok"", ""protocol"": ""HTTP""},
            {""id"": 3, ""target"": ""http://localhost:9/missing"", ""protocol"": ""HTTP""},
            {""id"": 4, ""target"": ""127.0.0.1""}]}";

        private readonly Fixture _f;
        private static ConnectivityStore Store => ConnectivityDriver.Store;

        public ConnectivityTests(Fixture f)
        {
            _f = f;
        }

        private static void Configure()
        {
            ApiTypeManager.Default.UpdateConfigurations(JObject.Parse(Config));
        }

        private class FakeRunner : IConnectivityRunner
        {
            public readonly List<string> Calls = new List<string>();
            public SweepResult Ping(string url) { Calls.Add("ping " + url); return new SweepResult(); }
            public SweepResult Request(string url) { Calls.Add("get " + url); return new SweepResult(); }
        }

        private static ConnectivityResult Result(int id, int ms)
        {
            return new ConnectivityResult(new ConnectivityEntry { Id = id }, ms >= 0, ms);
        }

        [Fact]
        public void ConfigurationListeners_SetPeriodAndTargets()
        {
            Configure();

            Assert.Equal(15000, Store.Frequency);
            Assert.Equal(new[] { 1, 2, 3, 4 }, Store.UrlList.Select(e => e.Id));
            Assert.Equal("http://localhost:9/ok", Store.UrlList[1].Target);
            Assert.Contains("http://localhost:9/missing", File.ReadAllText(Path.Combine(_f.Dir, "store.json")));
        }

        [Fact]
        public void Sweep_ChoosesRunnerByProtocol_DefaultIsIcmp()
        {
            var fake = new FakeRunner();
            lock (Store.StoreLock)
            {
                Configure();
                ConnectivityApi.Runner = fake;
                try
                {
                    ConnectivityApi.SweepUrls();
                }
                finally
                {
                    ConnectivityApi.Runner = new ConnectivityRunner();
                }
            }

            Assert.Equal(new[] { "ping localhost", "get http://localhost:9/ok", "get http://localhost:9/missing", "ping 127.0.0.1" }, fake.Calls);
        }

        [Fact]
        public void BuildPingResults_AveragesThreeKeptBatches_MinusOneWhenAllFailed()
        {
            Dictionary<int, int> sent;
            lock (Store.StoreLock)
            {
                Configure();
                Store.Results[DateTime.Now.AddMinutes(-3)] = new[] { Result(1, 1000) };
                Store.Results[DateTime.Now.AddMinutes(-2)] = new[] { Result(1, 10), Result(2, -1), Result(3, -1) };
                Store.Results[DateTime.Now.AddMinutes(-1)] = new[] { Result(1, 20), Result(2, -1), Result(3, 40) };
                Store.AddResult(new[] { Result(1, 30), Result(2, -1), Result(3, 60) });
                sent = ConnectivityApi.BuildPingResults().ToDictionary(e => (int)e["conn_dash_target_id"], e => (int)e["response_time"]);
            }

            Assert.Equal(20, sent[1]);
            Assert.Equal(-1, sent[2]);
            Assert.Equal(50, sent[3]);
        }

        [Fact]
        public void ScheduledSweep_ReportsKpiPing_StoreLoadsBack()
        {
            lock (_f.Requests) _f.Requests.Clear();
            Configure();
            _f.Driver.Load();
            try
            {
                for (var i = 0; i < 200 && !_f.Requests.ToArray().Any(r => r[1].EndsWith("kpi_ping")); i++)
                    Thread.Sleep(100);
                // The sweep holds the lock until store.json is saved.
                lock (Store.StoreLock) { }
            }
            finally
            {
                _f.Driver.Unload();
            }

            var report = JObject.Parse(_f.Requests.ToArray().First(r => r[1].EndsWith("kpi_ping"))[2]);
            Assert.Equal(new[] { 1, 2, 3, 4 }, report.SelectTokens("$..conn_dash_target_id").Select(t => (int)t).OrderBy(id => id));
            Assert.Equal(4, report.SelectTokens("$..response_time").Count());

            var loaded = ConnectivityStore.Load(_f.Dir, "store.json");
            ConnectivityStore.Instance = Store;
            Assert.Equal(4, loaded.UrlList.Count);
            Assert.Equal(new[] { 1, 2, 3, 4 }, loaded.Results.Values.Last().Select(r => r.Entry.Id));
        }

        [Fact]
        public void ConsoleVerbs_AnswerAsCoded()
        {
            Func<string, string> run = line => Messenger.Instance.Process("connectivity " + line);
            Configure();
            _f.Driver.Load();
            try
            {
                Assert.Equal("Successfully added http://localhost:9/new\n", run("add -u http://localhost:9/new"));
                Assert.Equal("URL was empty\n", run("add"));
                Assert.EndsWith("127.0.0.1\nhttp://localhost:9/new\n", run("list"));
                Assert.StartsWith("Url (localhost) pingable? ", run("ping -u localhost"));
                var sweep = run("sweep");
                Assert.Contains("Url (http://localhost:9/ok) pingable? True\n", sweep);
                Assert.Contains("Url (http://localhost:9/missing) pingable? False\n", sweep);
                Assert.Equal("Removed http://localhost:9/new\n", run("remove -u http://localhost:9/new"));
                Assert.DoesNotContain("http://localhost:9/new", run("list"));
                Assert.Equal("Successfully cleared the results\n", run("clear"));
                Assert.Equal("Successfully stopped the connectivity schedule\n", run("stop"));
                Assert.False(ScheduleManager.ScheduleTriggerExists(ConnectivityDriver.SCHEDULE_JOB_NAME));
                Assert.Equal("Successfully started the connectivity schedule\n", run("start"));
                Assert.True(ScheduleManager.IsScheduleEnabled(ConnectivityDriver.SCHEDULE_JOB_NAME));

                // A sweep before any configuration has arrived answers with no results.
                Store.ConfigVersion = -1;
                Assert.Equal("\n", run("sweep"));
            }
            finally
            {
                _f.Driver.Unload();
            }
        }
    }
}
