using System;
using System.Collections.Generic;
using Tallavel.Messaging;
using Tallavel.InventoryModule.Utilities;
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
        public static CloudInventoryStore Store;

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
                var scan = InventoryScanner.StartInventoryScan(SCAN_SCOPE);
                _logger.Info("Finished an inventory diff scan!");
                var lastScan  = Store.LastScan.ToDictionary();
                var diff = scan.GetDiffSince(lastScan);
                _logger.Debug("Diff created");
                Cic = new CloudInventoryConverter(CloudInventoryDiffSerializer.Instance);
                var finalPayload = Cic.Convert(diff);
                _logger.Debug("Finished converting snapshot");
                var response = AgentApi.Default.SendSingleRequest(Store.DiffPayloadEndpoint, finalPayload);
                _logger.Info("Sent diff data to server");
                if (response == null)
                {
                    _logger.Error("Trouble communicating with server, couldn't upload inventory data");
                    return null;
                } else
                {
                    HandleScanSuccess(scan);
                }
                return finalPayload;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while attempting a diff scan, rerouting to a regular scan: {0}");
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

                var scan = InventoryScanner.StartInventoryScan(SCAN_SCOPE);

                _logger.Info("Finished an inventory scan!");

                Cic = new CloudInventoryConverter(CloudInventorySerializer.Instance);
                var deviceEntries = Cic.ConvertDevice(scan);
                var finalPayload = Cic.Convert(scan);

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
                return finalPayload;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred while uploading cloud inventory data: {0}");
                return null;
            }
        }

        private static void HandleScanSuccess(Tallavel.InventoryModule.Storage.Snapshots.Snapshot s)
        {
            Store.HasSentData = true;
            Store.LastScan = JsonConvert.SerializeObject(s.ScanData);
            Store.Save();
        }

        public static void RunCloudInventoryScan(PipeMessage obj)
        {
            RunCloudInventoryScan();
        }
    }
}
