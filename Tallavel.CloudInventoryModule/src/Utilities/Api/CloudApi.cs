/*
 * Runs an inventory scan through the shared Scanner, turns the snapshot into JSON API entries and
 * uploads them. A full scan sends everything to the full endpoint, and a diff scan sends only the
 * changes since the last upload to the diff endpoint. After an upload that gets a response, the
 * scan data is saved as LastScan and HasSentData is set, which gives the next diff its baseline.
 * If a diff scan throws, a full scan runs instead. Cancelling works through a timestamp:
 * CancelCloudInventoryScan records when it was called and stops the running scanner script, and
 * each scan checks that stamp both before and after scanning.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Tallavel.Messaging;
using Tallavel.InventoryModule.Utilities;
using Tallavel.InventoryModule.Utilities.ScannerTypes;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.JSON;
using Tallavel.CloudInventoryModule.Storage;
using Tallavel.CloudInventoryModule.Utilities.DataManipulation;
using NLog;
using Newtonsoft.Json;

namespace Tallavel.CloudInventoryModule.Utilities.Api
{
    public static class CloudApi
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const InventoryCategory SCAN_SCOPE = InventoryCategory.Hardware | InventoryCategory.OperatingSystem | InventoryCategory.NetworkUsers | InventoryCategory.Software;

        public static CloudInventoryConverter Cic;
        public static Scanner InventoryScanner;
        /// <summary>
        /// If one of these is still null when a scan runs, it is filled from the Scanner or
        /// CloudInventoryStore singleton; a value already assigned is kept.
        /// </summary>
        public static CloudInventoryStore Store;
        // A cancel stops one scan: the one running then, or one starting just after it (a commanded
        // scan starts on another thread, so a cancel in the same heartbeat can come first).
        private static readonly TimeSpan _cancelLead = TimeSpan.FromSeconds(5);
        /// <summary>
        /// UTC ticks of the latest cancel request, or 0 once a check has used it up.
        /// </summary>
        private static long _cancelledAtTicks;

        public static IList<JsonApiEntry> RunCloudInventoryScanDiff()
        {
            if (InventoryScanner == null)
            {
                InventoryScanner = Scanner.Instance;
            }

            if (Store == null)
            {
                Store = CloudInventoryStore.Instance;
            }

            try
            {
                var started = DateTime.UtcNow;
                // This first check also clears any pending cancel, so an old request is used up
                // here; the second check then sees only cancels made during the scan.
                var scan = IsCancelled(started) ? null : InventoryScanner.StartInventoryScan(SCAN_SCOPE);
                if (scan == null || IsCancelled(started))
                {
                    _logger.Info("The inventory diff scan was cancelled");
                    return null;
                }
                _logger.Info("Finished an inventory diff scan!");
                // The baseline is the scan data saved by the last upload that got a response,
                // whether that upload was full or diff.
                var lastScan  = TallavelJsonConverter.ToDictionary(Store.LastScan);
                var diff = scan.GetDiffSince(lastScan);
                _logger.Debug("Diff created");
                var cic = new CloudInventoryConverter(CloudInventoryDiffSerializer.Instance);
                var finalPayload = cic.Convert(diff);
                _logger.Debug("Finished converting snapshot");
                var response = AgentApi.Default.SendSingleRequest(Store.DiffPayloadEndpoint, finalPayload);
                _logger.Info("Sent diff data to server");
                if (response == null)
                {
                    _logger.Error("Trouble communicating with server, couldn't upload inventory data");
                    return null;
                } else
                {
                    // Only a non-null response moves the baseline, so after a failed upload the
                    // next diff covers the same changes again.
                    HandleScanSuccess(scan);
                }
                return finalPayload;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while attempting a diff scan, rerouting to a regular scan: {0}");
                // Any exception, including one from parsing LastScan, leads to a full scan, and
                // that scan's result or null is returned.
                return RunCloudInventoryScan();
            }
        }

        public static IList<JsonApiEntry> RunCloudInventoryScan()
        {
            try
            {
                if (InventoryScanner == null)
                {
                    InventoryScanner = Scanner.Instance;
                }

                if (Store == null)
                {
                    Store = CloudInventoryStore.Instance;
                }

                var started = DateTime.UtcNow;
                var scan = IsCancelled(started) ? null : InventoryScanner.StartInventoryScan(SCAN_SCOPE);
                if (scan == null || IsCancelled(started))
                {
                    _logger.Info("The inventory scan was cancelled");
                    return null;
                }

                _logger.Info("Finished an inventory scan!");

                var cic = new CloudInventoryConverter(CloudInventorySerializer.Instance);
                // Device entries come first in the uploaded list and the inventory entries follow;
                // a null inventory list adds nothing.
                var deviceEntries = cic.ConvertDevice(scan);
                var finalPayload = cic.Convert(scan);

                foreach (var finalPayloadMember in finalPayload ?? new List<JsonApiEntry>())
                {
                    deviceEntries.Add(finalPayloadMember);
                }

                _logger.Info("Sent inventory data to server");
                var response = AgentApi.Default.SendSingleRequest(Store.FullPayloadEndpoint, deviceEntries);
                if (response == null)
                {
                    _logger.Error("Trouble communicating with server, couldn't upload inventory data");
                    return null;
                } else
                {
                    HandleScanSuccess(scan);
                }
                // The returned list holds only the inventory entries, without the device entries
                // that were put in front of them for the upload.
                return finalPayload;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred while uploading cloud inventory data: {0}");
                // Every failure gives null, the same result as a cancelled scan or an upload with
                // no response.
                return null;
            }
        }

        private static void HandleScanSuccess(Tallavel.InventoryModule.Storage.Snapshots.Snapshot scan)
        {
            Store.HasSentData = true;
            // Both values are set before Save so that the flag and the baseline are saved
            // together.
            Store.LastScan = JsonConvert.SerializeObject(scan.ScanData);
            Store.Save();
        }

        /// <summary>
        /// Stops the scan that is running (its scanner script) and keeps its result from being sent.
        /// </summary>
        public static void CancelCloudInventoryScan()
        {
            // The stamp is written before the script is stopped, so a scan that returns because
            // its script was killed already sees the cancel.
            Interlocked.Exchange(ref _cancelledAtTicks, DateTime.UtcNow.Ticks);
            if (!WinScanner.CancelScan())
            {
                _logger.Info("No inventory scanner script is running to stop");
            }
        }

        private static bool IsCancelled(DateTime started)
        {
            // Reads and clears the stamp in one step, so one cancel stops at most one scan. A
            // cancel counts when it was stamped later than five seconds before the scan started.
            // With a start at 100 s, a cancel at 97 s counts because 97 > 95, and one at 94 s does
            // not. A cleared stamp of 0 never counts.
            return Interlocked.Exchange(ref _cancelledAtTicks, 0) > (started - _cancelLead).Ticks;
        }

        public static void RunCloudInventoryScan(PipeMessage obj)
        {
            // The message is not read; this runs the same full scan as the method without
            // arguments.
            RunCloudInventoryScan();
        }
    }
}
