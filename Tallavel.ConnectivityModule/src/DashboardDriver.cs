/*
 * Declares the verb options for the "connectivity" console command and the module driver that
 * wires the connectivity feature into the agent. The constructor makes the driver the static
 * Instance, registers configuration listeners and loads the persisted Store from the module root.
 * Load then registers the console and API endpoints and creates or updates the recurring
 * ConnectivityJob schedule from the store's frequency. Unload removes that schedule, and Uninstall
 * deletes the store.
 */
using System.Diagnostics.CodeAnalysis;
using NLog;
using Quartz;
using Tallavel.Messaging;
using Tallavel.Modules;
using Tallavel.ConnectivityModule.Processors;
using Tallavel.ConnectivityModule.Schedules;
using Tallavel.ConnectivityModule.Storage;
using Tallavel.ConnectivityModule.Utilities;
using Tallavel.Scheduler;
using Tallavel.Storage;
using Tallavel.Utilities.Api;
using JobBuilder = Quartz.JobBuilder;

namespace Tallavel.ConnectivityModule
{
    [ExcludeFromCodeCoverage]
    public class ConnectivityOptions : CommandOptions
    {
        public ConnectivityOptions() : base()
        {
            IsVerb = true;
        }

        [CommandLine.VerbOption("add", HelpText = "Adds a URL to the list of urls")]
        public AddOptions AddVerb { get; set; }

        [CommandLine.VerbOption("clear", HelpText = "Clears the current result set")]
        public ClearOptions ClearVerb { get; set; }

        [CommandLine.VerbOption("list", HelpText = "Lists all of the URLs currently loaded")]
        public ListOptions ListVerb { get; set; }

        [CommandLine.VerbOption("ping", HelpText = "Pings a URL")]
        public PingOptions PingVerb { get; set; }

        [CommandLine.VerbOption("remove", HelpText = "Removes a URL from the list of urls")]
        public RemoveOptions RemoveVerb { get; set; }

        [CommandLine.VerbOption("start", HelpText = "Add or remove schedules")]
        public StartOptions StartVerb { get; set; }

        [CommandLine.VerbOption("stop", HelpText = "Add or remove schedules")]
        public StopOptions StopVerb { get; set; }

        [CommandLine.VerbOption("sweep", HelpText = "Sweeps all of the URLs in the list")]
        public SweepOptions SweepVerb { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class ClearOptions : CommandOptions
    {
    }

    [ExcludeFromCodeCoverage]
    public class ListOptions : CommandOptions
    {
    }

    [ExcludeFromCodeCoverage]
    public class SweepOptions : CommandOptions
    {
    }


    /// <summary>
    /// Shared base for the add, remove and ping verbs, which all take one URL through -u or --url.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class UrlOptions : CommandOptions
    {

        [CommandLine.Option('u', "url", HelpText = "The URL to augment in the list")]
        public string Url { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class AddOptions : UrlOptions
    {
    }

    [ExcludeFromCodeCoverage]
    public class RemoveOptions : UrlOptions
    {
    }

    [ExcludeFromCodeCoverage]
    public class PingOptions : UrlOptions
    {
    }

    [ExcludeFromCodeCoverage]
    public class StartOptions : CommandOptions
    {

    }

    [ExcludeFromCodeCoverage]
    public class StopOptions : CommandOptions
    {
    }

    [ExcludeFromCodeCoverage]
    [ModulePriority(0f)]
    public class ConnectivityDriver : AgentModule
    {
        #region Members, constants & properties

        /// <summary>
        /// File name the store is loaded from, relative to the module's RootPath.
        /// </summary>
        private const string STORE = "store.json";
        /// <summary>
        /// Single name used to find, add, update, resume and remove this module's schedule trigger.
        /// </summary>
        public const string SCHEDULE_JOB_NAME = "ts_connectivity";
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static ConnectivityDriver Instance { get; set; }
        public static ConnectivityStore Store { get; private set; }

        #endregion

        public ConnectivityDriver(string path, ModuleMetaInfo config) : base(path, config)
        {
            // Instance is static, so a second construction only logs this error and then replaces
            // Instance with the new driver.
            if (Instance != null)
            {
                _logger.Error("ConnectivityModule has already been initialized, but is being initialized again! This is likely an error.");
            }

            Instance = this;

            SyncVersionInformation();
            ApiTypeManager.Default.RegisterConfigurationListener("conn_dash_period", ConnectivityApi.SetBaseConfiguration);
            ApiTypeManager.Default.RegisterConfigurationListener("conn_dash_targets", ConnectivityApi.SetTargetConfiguration);

            // Store must be loaded here, because Load reads Store.FrequencyTimeSpan to set up the
            // schedule.
            Store = ConnectivityStore.Load(RootPath, STORE);
            // When the global configuration version is 0, any results loaded from disk are
            // discarded.
            if (GlobalStore.Instance.ConfigurationVersion == 0)
            {
                Store.Clear();
            }
        }

        public override void Load()
        {
			ApiTypeManager.Default.RegisterConsoleEndpoint(new MessengerEndpoint("connectivity", typeof(ConnectivityOptions), ConnectivityCommands.Instance.ProcessMessage));
			ApiTypeManager.Default.RegisterEndpoint(new ApiEndpointConfiguration(ConnectivityTypes.Ping, "/api/kpi_entry/kpi_ping", "kpi_ping"));

            // A trigger with this name may survive from an earlier load. In that case only its
            // period is updated to the store's current frequency, with a zero TimeSpan as the last
            // argument, instead of adding a duplicate schedule.
            if (ScheduleManager.ScheduleTriggerExists(SCHEDULE_JOB_NAME) == false)
            {
                ScheduleManager.AddSchedule(typeof(ConnectivityJob), SCHEDULE_JOB_NAME, Store.FrequencyTimeSpan, true, true);
            }
            else
            {
                ScheduleManager.UpdateSchedule(SCHEDULE_JOB_NAME, Store.FrequencyTimeSpan, true, new System.TimeSpan());
            }

            // Resumed on both paths, so a trigger that was paused before this load starts firing
            // again.
            ScheduleManager.ResumeScheduleTrigger(SCHEDULE_JOB_NAME);
            base.Load();
        }

        public override void Unload()
        {
            // Removal is skipped when no trigger with this name exists, for example if Load never
            // ran.
            if (ScheduleManager.ScheduleTriggerExists(SCHEDULE_JOB_NAME))
            {
                ScheduleManager.RemoveSchedule(SCHEDULE_JOB_NAME);
            }

            base.Unload();
        }

        public override void Uninstall()
        {
            // Deletes through ConnectivityStore.Instance rather than the static Store property set
            // in the constructor.
            ConnectivityStore.Instance.Delete();
            base.Uninstall();
        }
    }
}
