namespace Tallavel.InventoryModule.Utilities
{
    using Tallavel.InventoryModule.Exceptions;
    using Tallavel.InventoryModule.Storage.Snapshots;
    using Tallavel.InventoryModule.Utilities.Manipulations;
    using Tallavel.InventoryModule.Utilities.ScannerTypes;
    using Tallavel.Utilities;
    using Tallavel.Utilities.Api;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    public class Scanner
    {
        #region Private Constants

        /// <summary>
        /// The name of the python inventory scanner.
        /// </summary>
        private const string NIX_SCAN_NAME = "inventory_scan.py";

        /// <summary>
        /// The powershell inventory scanner name.
        /// </summary>
        private const string WIN_SCAN_NAME = "inventory_scan.ps1";
        private const string EVENT_SCAN_NAME = @"events_scan.ps1";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion Private Constants

        #region Private Fields

        private static Scanner _instance;
        private static AbstractScanner _scriptRunner;

        #endregion Private Fields

        #region Public Properties

        public static Mutex Mutex { get; private set; }

        /// <summary>
        /// Gets the current instance of the scanner.
        /// </summary>
        public static Scanner Instance
        {
            get
            {
                // Created on first access; every later call returns the same instance.
                if (_instance != null)
                {
                    return _instance;
                }
                _logger.Debug("New scanner created");
                _instance = new Scanner();
                return _instance;
            }
        }

        #endregion Public Properties

        #region Protected Constructors

        /// <summary>
        /// Prevents a default instance of the <see cref="Scanner"/> class from being created.
        /// </summary>
        protected Scanner()
        {
            // The static Mutex is replaced each time a Scanner is constructed.
            Mutex = new Mutex();
            _scriptRunner = new WinScanner();
        }

        #endregion Protected Constructors

        #region Public Methods

        /// <summary>
        /// Runs an inventory scan for the given scope.
        /// </summary>
        /// <param name="scanScope"> Scope of the scan type.</param>
        /// <returns>The new <see cref="Snapshot"/> object.</returns>
        public virtual Snapshot StartInventoryScan(InventoryCategory scanScope = InventoryCategory.All)
        {
            if (scanScope == InventoryCategory.None)
            {
                // None is widened to SystemInfo so that at least one category is always scanned.
                scanScope = InventoryCategory.SystemInfo;
            }
            Stopwatch watch = new Stopwatch();
            watch.Start();
            try
            {
                _logger.Info("Attempting an inventory scan of type {0}", scanScope.ToString());

                string scriptName = (SystemInformation.IsWindows) ? WIN_SCAN_NAME : NIX_SCAN_NAME;
                IDictionary<string, object> inventoryArguments =
                    _scriptRunner.ConstructInventoryScanArguments(scanScope);
                Snapshot snap =
                    new Snapshot(this.Run(
                        scriptName,
                        inventoryArguments),
                        "inventory");

                // antivirus data
                try
                {
                    // Antivirus and license data both require the Software flag. This check runs
                    // only after the inventory script has completed.
                    if ((scanScope & InventoryCategory.Antivirus) == InventoryCategory.Antivirus)
                    {
                        // check for required scope scan
                        if ((scanScope & InventoryCategory.Software) ==
                            InventoryCategory.Software)
                        {
                            WinScanner.AddAntivirusData(snap);
                        }
                        else
                        {
                            // deny antivirus scan because of no software scan
                            _logger.Error("Tried scanning antivirus without scanning software. Scan denied.");
                            throw new ScannerInvalidArgumentsException();
                        }
                    }
                }
                catch (ScannerInvalidArgumentsException)
                {
                    // Invalid-argument errors propagate to the caller, while any other failure in
                    // an add-on step is only logged and the snapshot is still returned.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error("Antivirus software scan failed with message: " + ex.Message);
                }

                // software license data
                try
                {
                    if ((scanScope & InventoryCategory.SoftwareLicenses) == InventoryCategory.SoftwareLicenses)
                    {
                        // check for required scope scan
                        if ((scanScope & InventoryCategory.Software) ==
                            InventoryCategory.Software)
                        {
                            WinScanner.AddLicenseData(snap);
                        }
                        else
                        {
                            // deny software license scan because of no software scan
                            _logger.Error("Tried scanning software licenses without scanning software. Scan denied.");
                            throw new ScannerInvalidArgumentsException();
                        }
                    }
                }
                catch (ScannerInvalidArgumentsException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error("Software license scan failed with message: " + ex.Message);
                }

                // scrub services data against DB rows
                try
                {
                    if ((scanScope & InventoryCategory.Services) == InventoryCategory.Services)
                    {
                        // A failure while scrubbing services is logged and leaves the snapshot as
                        // the script produced it.
                        ServiceScrubber.ScrubServices(snap);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Scrub services for scanner failed with message: " + ex.Message);
                }

                // log the snapshot
                snap.LogSnapshot();

                return snap;
            }
            finally
            {
                watch.Stop();
                // Runs on every path, including exceptions, so each attempt logs its duration.
                _logger.Info("Inventory scan of type {0} complete and took {1} seconds", scanScope.ToString(), watch.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Performs an event scan.
        /// </summary>
        /// <param name="hours">Hours to go back.</param>
        /// <param name="limit">Limit of events to fetch.</param>
        /// <param name="types">Comma-separated log names to fetch (e.g., 'Application,System')</param>
        /// <param name="id">Event IDs to filter on.</param>
        /// <param name="include">List only the events in the filter list or all events that are not in the filter list.</param>
        /// <returns>The event snapshot, or null when not running on Windows.</returns>
        public virtual Snapshot StartEventScan(int hours=0, int limit=0, string types="", int[] id=null, bool include=false)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            try
            {
                _logger.Info("Attempting event scan...");

                // Event scans run only on Windows; elsewhere the caller receives null.
                if (!SystemInformation.IsWindows)
                {
                    return null;
                }

                IDictionary<string, object> eventArguments =
                    _scriptRunner.ConstructEventScanArguments(hours, limit, types, id, include);
                return new Snapshot(this.Run(
                        EVENT_SCAN_NAME,
                        eventArguments),
                        "event");
            }
            finally
            {
                watch.Stop();
                _logger.Info("Event scan complete and took {0} seconds", watch.Elapsed.TotalSeconds);
            }
        }
        #endregion Public Methods

        #region Private Methods

        private IDictionary<string, object> Run(string script, IDictionary<string, object> arguments)
        {
            IDictionary<string, object> scriptResults = new Dictionary<string, object>();

            // Locks the Mutex object as a monitor, so only one script runs at a time across all
            // callers in this process.
            lock (Mutex)
            {
                try
                {
                    scriptResults = _scriptRunner.Run(script, arguments);
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "Encountered an error while scanning!");
                    // The exception is rethrown after telemetry, so the empty dictionary created
                    // above is never returned on failure.
                    throw;
                }

                return scriptResults;
            }
        }

        #endregion Private Methods
    }
}
