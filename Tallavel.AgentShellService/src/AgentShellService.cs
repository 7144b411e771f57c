/*
 * Runs as a Windows service that keeps a child AgentShell.exe process alive and takes control
 * commands over a named pipe. OnStart claims a named mutex so that a second instance stops at
 * once, then starts a monitor thread that checks once a minute whether the runner thread is alive
 * and, within a restart limit, relaunches it through StartRunner. The runner thread blocks until
 * the child process exits, so its liveness stands for the process. A PipeListener hands messages
 * to ProcessInput, whose stop commands call Stop and so reach OnStop. OnStop tears down the
 * monitor, listener, child process, mutex and logging in that order.
 */
using NLog;
using Tallavel.Logging;
using Tallavel.Messaging;
using Tallavel.Scheduler;
using Tallavel.Storage;
using Tallavel.Types;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

namespace Tallavel.AgentShellService
{
    public class AgentShellService : ServiceBase
    {
        /// <summary>
        /// Store must be loaded before SetupLogging, because SetupLogging reads Store.EnableDebug
        /// to pick the log level.
        /// </summary>
        public AgentShellService()
        {
            this.InitializeComponent();

            if (this.Store == null)
            {
                // Loads config.json from the current working directory, before SetupLogging
                // changes into the assembly directory.
                this.Store = GlobalStore.Load(".", "config.json");
            }

            // Unhandled exceptions on any thread, including the monitor and runner threads, are
            // only logged by the handler, not caught.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            this.SetupLogging();
        }

        #region "Public"

        public GlobalStore Store { get; private set; }

        #endregion "Public"

        #region "Protected/Overrides"

        protected override void OnStart(string[] args)
        {
#pragma warning disable IDE0022 // Use expression body for methods

            string message = LoggingManager.GetMajorEventLogMessageStarting(nameof(AgentShellService));
            _logger.Info(message);

            if (this._singletonMutex == null)
            {
                // createdNew is false when another process already owns the mutex name, meaning
                // another instance of this service is running.
                this._singletonMutex = AppMutex.CreateMutex(AppMutex.DefaultServiceMutexName, out Boolean createdNew, out _singletonMutexSyncLock);

                if (createdNew == false)
                {
                    // This instance releases its handle with false, where OnStop passes true. It
                    // then sets exit code 1 and stops before any thread or listener is started.
                    lock (_singletonMutexSyncLock)
                    {
                        AppMutex.DisposeMutex(_singletonMutex, AppMutex.DefaultServiceMutexName, false);
                    }
                    _singletonMutexSyncLock = null;
                    _singletonMutex = null;
                    this.ExitCode = 1;
                    this.Stop();
                    return;
                }
            }

            base.OnStart(args);

            // _isRunning must be set before the monitor thread starts, or the while loop would
            // exit on its first check.
            this._isRunning = true;

            // Start up the monitoring agent
            if (this._monitor == null)
            {
                _logger.Info("Monitoring thread is null, starting up");
                this._monitor = new Thread(() =>
                {
                    try
                    {
                        // Each pass takes one branch. A live runner resets the restart counter. A
                        // pending update skips one pass. Otherwise the runner is relaunched while
                        // under the limit. Past the limit, the pass only logs.
                        while (this._isRunning)
                        {
                            _logger.Info("Checking agent status");
                            if (this._isRunning && this._runner != null && this._runner.IsAlive)
                            {
                                this._startCount = 0;
                            }
                            else if (ShouldSkipRestartMonitor())
                            {
                                _logger.Info("Agent is updating, skipping restart");
                                _skippedRestartForUpdate = true;
                            }
                            else if (this.ShouldRestart())
                            {
                                _logger.Info("Agent process is not currently running");
                                _skippedRestartForUpdate = false;
                                this.StartRunner(args);
                            }
                            else
                            {
                                _logger.Info("Agent status is unknown");
                            }
                            // Sleeping is where OnStop's Interrupt lands, raising
                            // ThreadInterruptedException and ending the loop without waiting out
                            // the minute.
                            Thread.Sleep(AgentShellService._restartCheckInterval);
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        _logger.Info("Monitoring thread is shutting down");
                    }
                });
                this._monitor.Start();
            }

            // Start up the input pipe watcher
            this._listener = new PipeListener("agent_shell_service_pipe", ProcessInput);
            // The listener is created on every OnStart, while the monitor thread is created only
            // if none exists yet.
            this._listener.StartListener();

            this.ScheduleRestart();
#pragma warning restore IDE0022 // Use expression body for methods
        }

        /// <summary>
        /// Each teardown step is wrapped on its own so a failure is logged and sent to telemetry
        /// while the remaining steps still run.
        /// </summary>
        protected override void OnStop()
        {
            _logger.Info("Received service stop request");
            base.OnStop();

            // Clearing the flag before the interrupt means the loop also ends if the interrupt
            // arrives outside Sleep.
            this._isRunning = false;
            // Stop monitoring the shell
            try
            {
                this._monitor.Interrupt();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }
            // Stop listening for commands
            try
            {
                this._listener.Dispose();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }

            // Shutdown the agent shell safely if that's not what's stopping
            if (!this._agentShellRequestedStop)
            {
                this.StopRunner();
            }

            // Dispose of the mutex
            try
            {
                if (this._singletonMutex != null)
                {
                    lock (_singletonMutexSyncLock)
                    {
                        AppMutex.DisposeMutex(_singletonMutex, AppMutex.DefaultServiceMutexName, true);
                    }
                    _singletonMutexSyncLock = null;
                    _singletonMutex = null;
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }

            string message = LoggingManager.GetMajorEventLogMessageEnding(nameof(AgentShellService));
            _logger.Info(message);

            this.StopLogging();
        }

        #endregion "Protected/Overrides"

        #region "Private"

        /// <summary>
        /// How often the monitor thread checks the runner.
        /// </summary>
        private static readonly TimeSpan _restartCheckInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// How long StopRunner waits for the runner thread before killing the process.
        /// </summary>
        private static readonly TimeSpan _stopRunnerTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Interval passed to the scheduler for the service restart job.
        /// </summary>
        private static readonly TimeSpan _serviceRestartInterval = TimeSpan.FromHours(48);

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private Mutex _singletonMutex = null;
        /// <summary>
        /// Static, unlike _singletonMutex, and replaced by the out argument of CreateMutex in
        /// OnStart.
        /// </summary>
        private static Object _singletonMutexSyncLock = null;
        private Thread _runner = null;
        private Thread _monitor = null;
        private Boolean _isRunning = false;
        private PipeListener _listener = null;
        private Process _process;
        private bool _skippedRestartForUpdate = false;
        /// <summary>
        /// Counts consecutive launches since the runner was last seen alive. The monitor resets it
        /// to zero whenever the runner is alive on a check.
        /// </summary>
        private int _startCount = 0;
        private const int RESTART_LIMIT = 5;
        private const string SCHEDULE_JOB_NAME = "agent_service_restart";
        private bool _agentShellRequestedStop = false;
        private IContainer components = null;

        /// <summary>
        /// Dispatches a pipe command by its exact, case-sensitive name. Unknown commands are only
        /// logged as warnings.
        /// </summary>
        private void ProcessInput(PipeMessage message)
        {
            string msgJson = message.ToJson();
            _logger.Info("Received piped input {0}", msgJson);

            switch (message.Command)
            {
                case "EnableClient":
                    _logger.Info("TODO: wire up commands to work with the System Tray");
                    // Replies to the sender's pipe, named by message.Source, with this listener's
                    // pipe as the source so the sender can answer back.
                    PipeMessage commandAddClient = new PipeMessage(this._listener.PipeName, "AddMenuItem", "Run Surface Scan", "") { Payload = new MenuActionPayload<String, String>("This is a test ActionCommand", "This is a test ActionMessage") };
                    new PipeWriter(message.Source).Write(commandAddClient);
                    break;

                case "RegisterCommand":
                    _logger.Info("NOT registering new command received from {0} (please implement me)", message.Source);
                    break;

                case "enable_debug":
                    _logger.Info("Debug mode enabled by {0}", message.Source);
                    // Sets the flag on the loaded Store and switches the live log level at the
                    // same time.
                    this.Store.EnableDebug = true;
                    LoggingManager.SetupLoggingLevel(enableDebugging: true);
                    break;

                case "disable_debug":
                    _logger.Info("Debug mode disabled by {0}", message.Source);
                    this.Store.EnableDebug = false;
                    LoggingManager.SetupLoggingLevel(enableDebugging: false);
                    break;

                case "exit":
                case "update":
                    _logger.Info("Service Stop Command Received from {0}", message.Source);
                    // Only the name "agent_shell_pipe" marks the stop as coming from the shell,
                    // which makes OnStop skip StopRunner.
                    this._agentShellRequestedStop = message.Source == "agent_shell_pipe";
                    this.Stop();
                    break;

                case "delete_app":
                    _logger.Info("Delete App Service Command Received from {0}", message.Source);
                    // Logging is switched off before stopping, so the rest of the shutdown writes
                    // no log output.
                    LoggingManager.SetupLoggingLevel(LogLevel.Off);
                    this._agentShellRequestedStop = message.Source == "agent_shell_pipe";
                    this.Stop();
                    break;

                default:
                    _logger.Warn("Unknown command {0} Received from {1}", message.Command, message.Source);
                    break;
            }
        }

        private Boolean ProcessIsRunning()
        {
            // False both when no process was ever launched and when the launched one has exited.
            return this._process != null && !this._process.HasExited;
        }

        private void ScheduleRestart()
        {
            // startNow: false is passed, so scheduling does not ask for an immediate first run of
            // the restart job.
            ScheduleManager.AddSchedule(typeof(Schedule.AgentServiceRestartJob), SCHEDULE_JOB_NAME, _serviceRestartInterval, startNow: false);
        }

        private void SetupLogging()
        {
            // Configure the logging
            try
            {
                // Moving into the assembly directory comes before SetupLogging so the log file
                // name is taken from there and not from the service's working directory.
                LoggingManager.ChangeToAssemblyDirectory();
                LoggingManager.SetupLogging("tallavel_agent_service.log");
                LoggingManager.SetupLoggingLevel(enableDebugging: this.Store.EnableDebug);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred.");
            }
        }

        private void StopLogging()
        {
            // Teardown logging
            try
            {
                LoggingManager.Dispose();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred.");
            }
        }

        /// <summary>
        /// With a limit of 5 and a counter starting at 0, launches happen at counts 0 through 5.
        /// That gives six consecutive attempts, after which the monitor only logs until the runner
        /// is seen alive again.
        /// </summary>
        private Boolean ShouldRestart() =>  _startCount <= RESTART_LIMIT;

        /// <summary>
        /// True only while an update is signalled and no restart has yet been skipped for it.
        /// </summary>
        private bool ShouldSkipRestartMonitor() => !_skippedRestartForUpdate && ExecutionManager.Instance.UpdateSignalled;

        private void StartRunner(String[] args)
        {
            // The counter rises before any launch, so a launch that fails still counts toward
            // RESTART_LIMIT.
            _startCount++;
            if (this._runner != null && this._runner.IsAlive)
            {
                _logger.Info("Agent shell runner is already setup, killing it");
                this._runner.Abort();
            }

            // The thread blocks in WaitForExit, so IsAlive on _runner tracks the child process
            // that the monitor and StopRunner rely on.
            this._runner = new Thread(t =>
            {
                _logger.Info("Starting up the Agent Shell process");

                // The output callback ignores every message, and waitTime: 0 is passed with the
                // returned Process kept in _process.
                this._process = ProcessUtilities.RunProcessAsync("AgentShell.exe", null, msg =>
                {
                    // Do nothing here
                }, waitTime: 0);

                this._process.WaitForExit();
            });

            this._runner.Start();
        }

        /// <summary>
        /// Asks the shell to exit over its pipe, then waits for the runner thread. The thread ends
        /// when the process exits, so a successful Join means the shell closed.
        /// </summary>
        private void StopRunner()
        {
            if (this._runner != null && this._runner.IsAlive)
            {
                try
                {
                    if (this.ProcessIsRunning())
                    {
                        _logger.Info("Sending the shutdown signal to the agent process");
                        new PipeWriter("agent_shell_pipe").Write(new PipeMessage(this._listener.PipeName, "exit", "", ""));
                    }
                    else
                    {
                        _logger.Info("The Agent-Shell process is not running. Cannot send exit signal.");
                    }

                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex);
                }

                try
                {
                    // Join returns false after five seconds if the process is still running. The
                    // process is then killed and the thread aborted.
                    if (this._runner.Join(_stopRunnerTimeout))
                    {
                        return;
                    } 
                    else
                    {
                        _logger.Info("Join timeout reached -- killing the thread");
                        if (this.ProcessIsRunning())
                        {
                            this._process.Kill();
                        }
                        this._runner.Abort();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex);
                }
            } 
            else
            {
                _logger.Info("Runner thread is not running. No Agent-Shell to kill.");
            }
        }

        #endregion "Private"

        /// <summary>
        /// Casts ExceptionObject to Exception before logging it.
        /// </summary>
        private static void CurrentDomain_UnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            _logger.Error((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Disposes the designer container created in InitializeComponent, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "AgentShellService";
        }
    }
}
