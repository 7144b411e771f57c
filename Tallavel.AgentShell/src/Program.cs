using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using NLog;
using Tallavel.Logging;
using Tallavel.Messaging;
using Tallavel.Modules;
using Tallavel.Scheduler;
using Tallavel.Shell;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.AgentShell
{
    /// <summary>
    /// AgentShell.exe: loads the store and the logging, takes the single-instance lock, listens on
    /// the agent's pipe and console, loads and starts the modules, runs the schedules, and waits
    /// until it is signalled to stop.
    /// </summary>
    public static class Program
    {
        #region Constants

        public const string AUTO_UPDATE_SCHEDULE = "auto_update";
        public const string LOG_CLEANUP_SCHEDULE = "log_cleanup";

        #endregion

        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan _firstHeartbeatWait = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan _autoUpdateInterval = TimeSpan.FromHours(4);
        private static readonly TimeSpan _logCleanupInterval = TimeSpan.FromDays(1);
        private static readonly TimeSpan _consoleAnswerWait = TimeSpan.FromMinutes(1);

        private static PipeListener _listener;
        private static bool _serviceRequestedStop;

        #endregion

        public static int Main(string[] args)
        {
            var optionsParsed = CommandLine.Parser.Default.ParseArguments(args, AgentShellOptions.Instance, null);

            LoggingManager.ChangeToAssemblyDirectory();
            var store = GlobalStore.Load(".", "config.json");
            store.Version = InstallationApi.GetVersion();

            LoggingManager.SetupLogging(LoggingManager.AGENT_LOG);
            LoggingManager.SetupLoggingLevel(enableDebugging: store.EnableDebug);

            // A named mutex is per process under Mono, so a running agent is also told by its pipe
            // answering: this process then hands its command line over and prints the answer.
            var mutex = AppMutex.CreateMutex(AppMutex.DefaultAppMutexName, out bool createdNew, out object mutexSyncLock);
            var answer = SendToRunningAgent(args);
            if (!createdNew || answer != null)
            {
                Console.WriteLine(answer ?? "The agent is already running");
                AppMutex.DisposeMutex(mutex, AppMutex.DefaultAppMutexName, false);
                LoggingManager.Dispose();
                return answer != null ? 0 : 1;
            }

            if (!optionsParsed)
            {
                Console.WriteLine(AgentShellOptions.Instance.GetUsage());
                AppMutex.DisposeMutex(mutex, AppMutex.DefaultAppMutexName, true);
                LoggingManager.Dispose();
                return 1;
            }

            _logger.Info(LoggingManager.GetMajorEventLogMessageStarting("AgentShell"));
            try
            {
                Start();
                ExecutionManager.Instance.WaitForSignal();
                Stop();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "The agent stopped on an error");
            }
            finally
            {
                _listener?.Dispose();
                ConsoleListener.Instance.Stop();
                AppMutex.DisposeMutex(mutex, AppMutex.DefaultAppMutexName, true);
                _logger.Info(LoggingManager.GetMajorEventLogMessageEnding("AgentShell"));
                LoggingManager.Dispose();
            }
            return 0;
        }

        #region Start and Stop

        private static void Start()
        {
            _listener = new PipeListener(Pipes.DEFAULT_PIPE_NAME, ProcessInput);
            _listener.StartListener();

            RegisterConsoleCommands();
            RegisterPipeActions();
            ConsoleListener.Instance.Start();

            ModuleManager.Instance.RemoveMarkedModules();
            GlobalStore.Instance.ScrubModuleLists();
            ModuleManager.Instance.LoadModules();

            ScheduleManager.AddSchedule(typeof(HeartbeatJob), AgentApi.HEARTBEAT_SCHEDULE_NAME, GlobalStore.Instance.HeartbeatIntervalTimeSpan);
            ScheduleManager.AddSchedule(typeof(AutoUpdateJob), AUTO_UPDATE_SCHEDULE, _autoUpdateInterval, startNow: false);
            ScheduleManager.AddSchedule(typeof(LogCleanupJob), LOG_CLEANUP_SCHEDULE, _logCleanupInterval);

            if (!AgentShellOptions.Instance.NoSchedule && !HeartbeatJob.FirstRunWaitHandle.WaitOne(_firstHeartbeatWait))
            {
                _logger.Warn("The first heartbeat did not finish within {0}", _firstHeartbeatWait);
            }

            ModuleManager.Instance.StartModules();
        }

        private static void Stop()
        {
            ScheduleManager.Lock();
            ScheduleManager.PauseAllScheduleTriggers();

            var execution = ExecutionManager.Instance;
            if (execution.DeleteAppSignalled)
            {
                ModuleManager.Instance.UninstallModules();
                GlobalStore.Instance.Delete();
            }
            else
            {
                ModuleManager.Instance.StopModules();
            }

            if (!_serviceRequestedStop)
            {
                var command = execution.DeleteAppSignalled ? PipeActions.DELETE_APP : execution.UpdateSignalled ? PipeActions.UPDATE : PipeActions.EXIT;
                new PipeWriter(Pipes.DEFAULT_SERVICE_PIPE_NAME).Write(new PipeMessage(Pipes.DEFAULT_PIPE_NAME, command));
            }
            ScheduleManager.Destroy();
        }

        #endregion

        #region Pipe

        private static void ProcessInput(PipeMessage message)
        {
            if (!ConsoleListener.Instance.ProcessPipeMessage(message))
            {
                AgentShellRunner.Instance.RunAction(message);
            }
        }

        /// <summary>
        /// Sends this process's command line to a running agent's console and returns its answer;
        /// null when no agent answers on its pipe.
        /// </summary>
        private static string SendToRunningAgent(string[] args)
        {
            string answer = null;
            using (var received = new ManualResetEvent(false))
            using (var listener = new PipeListener($"{Pipes.DEFAULT_PIPE_NAME}_{System.Diagnostics.Process.GetCurrentProcess().Id}", message =>
            {
                answer = message.Message;
                received.Set();
            }))
            {
                listener.StartListener();
                var line = args.Length == 0 ? "help" : string.Join(" ", args.Select(arg => arg.Contains(" ") ? $"\"{arg}\"" : arg));
                var request = new PipeMessage(listener.PipeName, PipeMessage.TARGET_CONSOLE_LISTENER, line, PipeMessage.TARGET_CONSOLE_LISTENER);
                if (!new PipeWriter(Pipes.DEFAULT_PIPE_NAME).Write(request) || !received.WaitOne(_consoleAnswerWait))
                {
                    return null;
                }
            }
            return answer;
        }

        private static void Reply(PipeMessage request, string command, string message)
        {
            if (!string.IsNullOrEmpty(request.Source))
            {
                new PipeWriter(request.Source).Write(new PipeMessage(Pipes.DEFAULT_PIPE_NAME, command, message));
            }
        }

        private static void RegisterPipeActions()
        {
            var runner = AgentShellRunner.Instance;
            runner.RegisterAction(PipeActions.EXIT, message =>
            {
                _serviceRequestedStop = message.Source == Pipes.DEFAULT_SERVICE_PIPE_NAME;
                ExecutionManager.Instance.Signal();
            });
            runner.RegisterAction(PipeActions.ENABLE_DEBUG, message => SetDebug(true));
            runner.RegisterAction(PipeActions.DISABLE_DEBUG, message => SetDebug(false));
            runner.RegisterAction(PipeActions.ENABLE_MODULES, message =>
            {
                GlobalStore.Instance.EnabledModules = message.Data;
                GlobalStore.Instance.Save();
            });
            runner.RegisterAction(PipeActions.GET_ENABLED_MODULES, message =>
                Reply(message, PipeActions.GET_ENABLED_MODULES, string.Join(",", GlobalStore.Instance.EnabledModules)));
            runner.RegisterAction(PipeActions.REGISTER_CLIENT, message =>
            {
                foreach (var entry in TrayManager.Instance.Registry)
                {
                    new PipeWriter(message.Source).Write(new PipeMessage(Pipes.DEFAULT_PIPE_NAME, PipeActions.ADD_MENU_ITEM, entry.Key) { Payload = entry.Value });
                }
            });
            runner.RegisterAction(PipeActions.SET_KEY, message =>
            {
                GlobalStore.Instance.Key = message.Message;
                GlobalStore.Instance.Save();
            });
            runner.RegisterAction(PipeActions.UPDATE, message => ExecutionManager.Instance.SignalUpdate());
            runner.RegisterAction(PipeActions.CHECK_FOR_UPDATE, message => InstallationApi.RequestUpdates());
            runner.RegisterAction(PipeActions.UNINSTALL, message => InstallationApi.Uninstall());
            runner.RegisterAction(PipeActions.DELETE_APP, message => ExecutionManager.Instance.SignalDeleteApp());
            runner.RegisterAction(PipeActions.PACKAGE_LOGS, message => Reply(message, PipeActions.PACKAGE_LOGS, PackageLogs()));
            runner.RegisterAction(PipeActions.LOG_ALL_HEARTBEATS, message =>
            {
                GlobalStore.Instance.LogAllHeartbeats = true;
                GlobalStore.Instance.Save();
            });
        }

        private static void SetDebug(bool enable)
        {
            GlobalStore.Instance.EnableDebug = enable;
            GlobalStore.Instance.Save();
            LoggingManager.SetupLoggingLevel(enableDebugging: enable);
        }

        /// <summary>
        /// Zips the log folder into the agent's folder and returns the archive's path.
        /// </summary>
        private static string PackageLogs()
        {
            var archive = Path.GetFullPath($"logs_{DateTime.Now:yyyyMMddHHmmss}.zip");
            LogManager.Flush();
            ZipFile.CreateFromDirectory(LoggingManager.LoggingDirectory, archive);
            _logger.Info("Packaged the logs into {0}", archive);
            return archive;
        }

        #endregion

        #region Console

        private static void RegisterConsoleCommands()
        {
            var messenger = Messenger.Instance;
            messenger.RegisterEndpoint(new MessengerEndpoint("help", typeof(HelpOptions), message =>
            {
                var options = (HelpOptions) message.Parameters;
                message.Output = messenger.GetUsage(options?.Command);
            }));
            messenger.RegisterEndpoint(new MessengerEndpoint(PipeActions.EXIT, typeof(ExitOptions), message =>
            {
                message.Output = "Exiting";
                ExecutionManager.Instance.Signal();
            }));
            messenger.RegisterEndpoint(new MessengerEndpoint("debug", typeof(ToggleDebugOptions), message =>
            {
                var options = (ToggleDebugOptions) message.Parameters;
                if (options == null || options.Enable == options.Disable)
                {
                    message.Output = messenger.GetUsage("debug");
                    return;
                }
                SetDebug(options.Enable);
                message.Output = options.Enable ? "Debugging enabled" : "Debugging disabled";
            }));
            messenger.RegisterEndpoint(new MessengerEndpoint(PipeActions.DELETE_APP, typeof(DeleteAppOptions), message =>
            {
                message.Output = "Deleting the agent's data and exiting";
                ExecutionManager.Instance.SignalDeleteApp();
            }));
            messenger.RegisterEndpoint(new MessengerEndpoint(PipeActions.UNINSTALL, typeof(UninstallOptions), message =>
            {
                message.Output = "Uninstalling the agent";
                InstallationApi.Uninstall();
            }));
        }

        #endregion
    }
}
