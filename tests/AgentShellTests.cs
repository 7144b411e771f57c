using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Tallavel.Messaging;
using Tallavel.Storage;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tallavel.Tests
{
    /// <summary>
    /// The program's jobs: AgentShell.exe runs from a temp copy of build/ against the stand-in agent
    /// server (stubs/agent_server.py) and is driven as the service, a second AgentShell.exe and the
    /// server drive it. The tests share one agent, so the stop test runs last.
    /// </summary>
    [Collection("GlobalStore")]
    [TestCaseOrderer("Tallavel.Tests.AgentShellTests+StopLast", "Tallavel.Tests")]
    public class AgentShellTests : IClassFixture<AgentShellTests.Agent>
    {
        private readonly Agent _agent;

        public AgentShellTests(Agent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void Start_StartsTheSignedModulesAndRegistersWithTheServer()
        {
            foreach (var module in Agent.MODULES)
            {
                Assert.True(_agent.LogShows("Starting module " + module), module);
            }
            Assert.Contains("Skipping because the certificate is invalid", _agent.Log());
            Assert.DoesNotContain("Starting module unsigned", _agent.Log());
            Assert.Equal(1, _agent.Requests("/api/agent/register"));
            Assert.NotEqual(0, _agent.Requests("/api/agent/heartbeat"));
        }

        [Fact]
        public void PipeAction_EnabledModulesAreAnsweredOnTheSendersPipe()
        {
            var replies = new BlockingCollection<PipeMessage>();
            using (var listener = new PipeListener("agent_shell_tests_" + Guid.NewGuid().ToString("N"), replies.Add))
            {
                listener.StartListener();
                Assert.True(new PipeWriter(Pipes.DEFAULT_PIPE_NAME).Write(new PipeMessage(listener.PipeName, PipeActions.GET_ENABLED_MODULES)));

                Assert.True(replies.TryTake(out var reply, TimeSpan.FromSeconds(10)));
                Assert.Equal(string.Join(",", Agent.MODULES) + ",unsigned", reply.Message);
            }
        }

        [Fact]
        public void ConsoleCommand_SecondProcessPrintsTheAgentsAnswer()
        {
            // The target comes from the server's configuration.
            Assert.Equal("localhost", _agent.RunClient("connectivity list").Trim());
        }

        [Fact]
        public void ServerCommand_QueuedCommandRunsADiffScan()
        {
            // Queued once the modules have registered their commands; it comes with the next heartbeat (90 s at the most).
            var state = JObject.Parse(File.ReadAllText(_agent.StatePath));
            state["commands"] = JArray.Parse("[{'id': 7, 'verb': 'cloud_inventory:run_diff_scan'}]");
            File.WriteAllText(_agent.StatePath, state.ToString());

            Assert.True(Agent.WaitFor(() => _agent.Requests("/api/agent/cloud_inventory/diff") > 0, 100));
        }

        [Fact]
        public void UpdateCheck_DownloadsTheOfferedSignedInstallerAndStartsIt()
        {
            Assert.True(new PipeWriter(Pipes.DEFAULT_PIPE_NAME).Write(new PipeMessage("agent_shell_tests", PipeActions.CHECK_FOR_UPDATE)));

            // msiexec exists on Windows only: here its start fails after the download and the signature check.
            Assert.True(_agent.LogShows("ApplicationName='msiexec'"));
            Assert.Contains("About to install " + Path.Combine(_agent.AgentDir, "updates", "Installer.msi"), _agent.Log());
            Assert.Equal(1, _agent.Requests("/downloads/Installer.msi"));
        }

        [Fact]
        public void Stop_ExitCommandStopsTheModulesAndTellsTheService()
        {
            var service = new BlockingCollection<PipeMessage>();
            using (var listener = new PipeListener(Pipes.DEFAULT_SERVICE_PIPE_NAME, service.Add))
            {
                listener.StartListener();

                Assert.Equal("Exiting", _agent.RunClient("exit").Trim());
                Assert.True(_agent.AgentProcess.WaitForExit(15000));
                Assert.True(service.TryTake(out var message, TimeSpan.FromSeconds(5)));
                Assert.Equal(PipeActions.EXIT, message.Command);
                Assert.Equal(Pipes.DEFAULT_PIPE_NAME, message.Source);
            }
            Assert.Contains("Finished unloading modules", _agent.Log());
        }

        public class StopLast : ITestCaseOrderer
        {
            public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
                => testCases.OrderBy(test => test.TestMethod.Method.Name.StartsWith("Stop_"));
        }

        /// <summary>
        /// The stand-in server (site key, configuration with a connectivity target, a queued command,
        /// an offered agent version whose download is a signed module) and the agent started against
        /// it, with the four modules and an unsigned one enabled.
        /// </summary>
        public class Agent : IDisposable
        {
            public static readonly string[] MODULES = { "inventory", "cloud_inventory", "connectivity", "remoting" };
            private const string SITE_KEY = "agent-shell-tests";
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent_shell_tests_" + Guid.NewGuid().ToString("N"));
            private readonly Process _server;

            public Agent()
            {
                ClearRegistry();
                var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(root.FullName, "stubs", "agent_server.py")))
                {
                    root = root.Parent;
                }
                var build = Path.Combine(root.FullName, "build");
                foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
                {
                    var copy = AgentDir + file.Substring(build.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                var unsigned = Directory.CreateDirectory(Path.Combine(AgentDir, "modules", "unsigned")).FullName;
                File.Copy(typeof(Agent).Assembly.Location, Path.Combine(unsigned, "Tallavel.Tests.dll"));
                File.WriteAllText(Path.Combine(unsigned, "config.json"), "{'Name': 'unsigned', 'Entry': 'Tallavel.Tests.dll', 'Version': '1.0.0.0'}");
                var files = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
                File.Copy(Path.Combine(AgentDir, "modules", "remoting", "Tallavel.RemotingModule.dll"), Path.Combine(files, "Installer.msi"));

                _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root.FullName, "stubs", "agent_server.py")}\" --state \"{StatePath}\" --port 0 --files \"{files}\" --stop-on-eof")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                var url = _server.StandardOutput.ReadLine()?.Substring("listening on ".Length) ?? throw new InvalidOperationException("The stand-in server did not start");
                var state = JObject.Parse("{'configuration': {'agent_config': {'version': 1}, 'conn_dash_targets': [{'id': 1, 'target': 'localhost', 'threshold': 1000, 'protocol': 'ICMP'}]},"
                    + "'agent_version': '9.0.0.0'}");
                state["site_key"] = SITE_KEY;
                state["agent_download"] = url + "downloads/Installer.msi";
                File.WriteAllText(StatePath, state.ToString());

                var config = JObject.Parse(File.ReadAllText(Path.Combine(root.FullName, "Tallavel.AgentShell", "config.json")));
                config["BaseUrl"] = url;
                config["Key"] = SITE_KEY;
                config["EnabledModules"] = new JArray(MODULES.Concat(new[] { "unsigned" }));
                File.WriteAllText(Path.Combine(AgentDir, "config.json"), config.ToString());

                // Its console input stays open, as on a terminal: exit must still end the process.
                AgentProcess = Process.Start(new ProcessStartInfo("mono", "AgentShell.exe") { WorkingDirectory = AgentDir, UseShellExecute = false, RedirectStandardInput = true });
                if (!LogShows("StartModules", 60))
                {
                    var log = Log();
                    Dispose();
                    throw new TimeoutException("The agent did not start its modules:\n" + log);
                }
            }

            public Process AgentProcess { get; }

            public string AgentDir => Path.Combine(_dir, "agent");

            public string StatePath => Path.Combine(_dir, "state.json");

            public static bool WaitFor(Func<bool> condition, int seconds = 20)
            {
                var end = DateTime.UtcNow.AddSeconds(seconds);
                while (!condition())
                {
                    if (DateTime.UtcNow > end)
                    {
                        return false;
                    }
                    Thread.Sleep(200);
                }
                return true;
            }

            public string Log()
            {
                var path = Path.Combine(AgentDir, "logs", "tallavel_agent.log");
                if (!File.Exists(path))
                {
                    return "";
                }
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }

            public bool LogShows(string text, int seconds = 20) => WaitFor(() => Log().Contains(text), seconds);

            /// <summary>
            /// How many requests for the path the stand-in has logged.
            /// </summary>
            public int Requests(string path)
            {
                var log = StatePath + ".log";
                return File.Exists(log) ? File.ReadAllLines(log).Count(line => line.Contains($"\"path\": \"{path}\"")) : 0;
            }

            /// <summary>
            /// Runs a second AgentShell.exe with the arguments and returns what it printed.
            /// </summary>
            public string RunClient(string arguments)
            {
                using (var client = Process.Start(new ProcessStartInfo("mono", "AgentShell.exe " + arguments) { WorkingDirectory = AgentDir, UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    var output = client.StandardOutput.ReadToEndAsync();
                    if (!client.WaitForExit(20000))
                    {
                        client.Kill();
                    }
                    return output.Wait(5000) ? output.Result : null;
                }
            }

            private static void ClearRegistry()
            {
                using (var software = Registry.LocalMachine.OpenSubKey(GlobalStore.SOFTWARE, true))
                {
                    software.DeleteSubKeyTree(GlobalStore.TALLAVEL, false);
                }
            }

            public void Dispose()
            {
                if (AgentProcess != null && !AgentProcess.HasExited)
                {
                    AgentProcess.Kill();
                    AgentProcess.WaitForExit(5000);
                }
                _server.StandardInput.Close();
                if (!_server.WaitForExit(5000))
                {
                    _server.Kill();
                }
                ClearRegistry();
                Directory.Delete(_dir, true);
            }
        }
    }
}
