using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Tallavel.Logging;
using Tallavel.Messaging;
using Tallavel.Storage;
using Tallavel.Utilities;
using Xunit;
using Service = Tallavel.AgentShellService.AgentShellService;

namespace Tallavel.Tests
{
    /// <summary>
    /// The service's pipe commands and its restart rule, through its private members. Under Mono a
    /// service that mono-service did not start runs OnStop straight from Stop(): that only logs the
    /// missing monitor and listener and turns this test's logging off.
    /// </summary>
    [Collection("GlobalStore")]
    public class ServiceTests : IDisposable
    {
        private readonly string _cwd = Environment.CurrentDirectory;
        private readonly LoggingConfiguration _logging = LogManager.Configuration;
        private const string AGENT_SHELL_KEY = GlobalStore.TALLAVEL + "\\" + GlobalStore.AGENT_SHELL;
        private readonly bool _hadTallavelKey = HasKey(GlobalStore.TALLAVEL);
        private readonly bool _hadAgentShellKey = HasKey(AGENT_SHELL_KEY);
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "service_tests_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Service _service;

        public ServiceTests()
        {
            var logging = new LoggingConfiguration();
            logging.AddRule(LogLevel.Info, LogLevel.Fatal, new NullTarget("null"));
            LogManager.Configuration = logging;
            // The service reads config.json from the current folder, then moves to its assembly's.
            Environment.CurrentDirectory = _dir;
            _service = new Service();
            Environment.CurrentDirectory = _dir;
        }

        public void Dispose()
        {
            GlobalStore.Instance = null;
            // Only the keys this test's store created: an agent running on this machine keeps its own.
            if (!_hadAgentShellKey)
            {
                using (var software = Registry.LocalMachine.OpenSubKey(GlobalStore.SOFTWARE, true))
                {
                    software.DeleteSubKeyTree(_hadTallavelKey ? AGENT_SHELL_KEY : GlobalStore.TALLAVEL, false);
                }
            }
            ExecutionManager.Instance.Reset();
            Environment.CurrentDirectory = _cwd;
            LogManager.Configuration = _logging;
            Directory.Delete(_dir, true);
        }

        private static bool HasKey(string path)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(GlobalStore.SOFTWARE + "\\" + path))
            {
                return key != null;
            }
        }

        private object Call(string method, params object[] args) =>
            typeof(Service).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, args);

        private FieldInfo Field(string name) => typeof(Service).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        private bool RequestedStop => (bool)Field("_agentShellRequestedStop").GetValue(_service);

        private void Input(string command, string source = "service_tests") => Call("ProcessInput", new PipeMessage(source, command));

        [Fact]
        public void DebugCommands_SwitchTheStoreAndTheLoggingLevel()
        {
            Input("enable_debug");
            Assert.True(_service.Store.EnableDebug);
            Assert.True(LoggingManager.IsDebugEnabled);

            Input("disable_debug");
            Assert.False(_service.Store.EnableDebug);
            Assert.False(LoggingManager.IsDebugEnabled);
        }

        [Fact]
        public void EnableClient_AnswersTheSendersPipeWithAMenuItem()
        {
            var replies = new BlockingCollection<PipeMessage>();
            var ownPipe = "service_tests_own_" + Guid.NewGuid().ToString("N");
            var senderPipe = "service_tests_sender_" + Guid.NewGuid().ToString("N");
            PipeMessage reply;
            using (var own = new PipeListener(ownPipe, m => { }))
            using (var sender = new PipeListener(senderPipe, replies.Add))
            {
                Field("_listener").SetValue(_service, own);
                sender.StartListener();

                Input("EnableClient", senderPipe);

                Assert.True(replies.TryTake(out reply, TimeSpan.FromSeconds(10)));
            }

            Assert.Equal("AddMenuItem", reply.Command);
            Assert.Equal(ownPipe, reply.Source);
            Assert.Equal("This is a test ActionCommand", (string)((JObject)reply.Payload)["ActionCommand"]);
        }

        [Fact]
        public void StopCommands_RecordWhetherTheAgentShellAskedForTheStop()
        {
            foreach (var command in new[] { "exit", "update", "delete_app" })
            {
                Input(command, "agent_shell_pipe");
                Assert.True(RequestedStop, command);

                Input(command, "another_pipe");
                Assert.False(RequestedStop, command);
            }
        }

        [Fact]
        public void UnknownCommand_ChangesNothing()
        {
            Input("no_such_command", "agent_shell_pipe");

            Assert.False(RequestedStop);
            Assert.False(_service.Store.EnableDebug);
            Assert.False(LoggingManager.IsDebugEnabled);
        }

        [Fact]
        public void Restart_StopsAfterTheLimitAndSkipsOnceForAnUpdate()
        {
            // A stand-in agent shell that exits at once, found in the current folder as the service's is.
            var shell = Path.Combine(_dir, "AgentShell.exe");
            File.WriteAllText(shell, "#!/bin/sh\nexit 0\n");
            Process.Start("chmod", "+x " + shell).WaitForExit();

            for (var start = 1; start <= 6; start++)
            {
                Assert.True((bool)Call("ShouldRestart"));
                Call("StartRunner", new object[] { new string[0] });
                Assert.True(((Thread)Field("_runner").GetValue(_service)).Join(10000));
            }
            Assert.True(((Process)Field("_process").GetValue(_service)).HasExited);
            Assert.False((bool)Call("ShouldRestart"));

            Assert.False((bool)Call("ShouldSkipRestartMonitor"));
            ExecutionManager.Instance.UpdateSignalled = true;
            Assert.True((bool)Call("ShouldSkipRestartMonitor"));
            // What the monitor records once it has skipped.
            Field("_skippedRestartForUpdate").SetValue(_service, true);
            Assert.False((bool)Call("ShouldSkipRestartMonitor"));
        }
    }
}
