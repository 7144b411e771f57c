/*
 * Hooks the cloud inventory module into the agent. The constructor loads and re-saves the module's
 * store file. Load registers the shell action, the console endpoint and three remote commands, and
 * adds the recurring scan schedule before handing off to the base class. Uninstall deletes the
 * store. Every command handler only forwards to CloudApi, so the scan logic itself sits outside
 * this class.
 */
using NLog;
using Tallavel.AgentShell;
using Tallavel.CloudInventoryModule.Schedule;
using Tallavel.CloudInventoryModule.Storage;
using Tallavel.CloudInventoryModule.Utilities.Api;
using Tallavel.InventoryModule.Storage;
using Tallavel.Modules;
using Tallavel.Scheduler;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.JSON;

namespace Tallavel.CloudInventoryModule
{
    public class CloudInventoryDriver : AgentModule
    {
        private const string MODULE_NAME = "cloud_inventory";
        private const string SCHEDULE_JOB_NAME = "cloud_inventory_scan";
        private const string STORE_PATH = "cloud_inventory_store.json";
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned by each constructor call, so the store from the most recently constructed
        /// driver is the one any static reader sees.
        /// </summary>
        public static CloudInventoryStore Store;

        public CloudInventoryDriver(string path, ModuleMetaInfo config) : base(path, config)
        {
            // The store file is loaded from the module's RootPath and saved straight away, before
            // Load or any command runs.
            Store = CloudInventoryStore.Load(RootPath, STORE_PATH);
            Store.Save();
        }

        public override void Load()
        {
            // Commands and the schedule are set up before base.Load runs.
            RegisterCommands();
            SetupCloudScanSchedule();
            base.Load();
        }

        private void SetupCloudScanSchedule()
        {
            // The schedule interval is read from the store's ScanScheduleTimeSpan when Load runs,
            // so a later change to that value is not picked up here.
            ScheduleManager.AddSchedule(typeof(CloudInventoryScanJob), SCHEDULE_JOB_NAME, CloudInventoryStore.Instance.ScanScheduleTimeSpan, true, true);
        }

        private void RegisterCommands()
        {
            AgentShellRunner.Instance.RegisterAction("run_scan", CloudApi.RunCloudInventoryScan);

            ApiTypeManager.Default.RegisterConsoleEndpoint(new Messaging.MessengerEndpoint(MODULE_NAME, typeof(CloudInventoryConsoleOptions), CloudInventoryConsoleOptions.ProcessMessage));
            CommandRunner.Register(MODULE_NAME, "run_scan", (cmd) =>
            {
                _logger.Info("Incoming request to run cloud inventory scan");
                // The scan is started on a thread-pool task, so the command handler returns
                // without waiting for it. The diff scan below, by contrast, runs on the calling
                // thread until it is done.
                System.Threading.Tasks.Task.Run(() => { return CloudApi.RunCloudInventoryScan(); });
            });

            CommandRunner.Register(MODULE_NAME, "run_diff_scan", (cmd) =>
            {
                _logger.Info("Incoming request to run a diff scan");
                CloudApi.RunCloudInventoryScanDiff();
            });

            CommandRunner.Register(MODULE_NAME, "cloud_inventory_scan_cancel", (cmd) =>
            {
                _logger.Info("Incoming request to cancel the current scan");
                CloudApi.CancelCloudInventoryScan();

                // Acknowledges the cancel command by queuing an agent "command" entry onto the
                // heartbeat payload. The entry carries the command's id and processed set to true.
                var processedEntry = new JsonApiEntry("command", "agent")
                {
                    Id = cmd.Id.ToString(),
                    Attributes = new System.Collections.Generic.Dictionary<string, object> { { "id", cmd.Id }, { "processed", true } }
                };
                AgentApi.Default.AddHeartbeatPayload(processedEntry);
            });
        }

        public override void Uninstall()
        {
            // The store is deleted before base.Uninstall runs.
            CloudInventoryStore.Instance.Delete();
            base.Uninstall();
        }
    }
}
