using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tallavel.CloudInventoryModule.Storage;
using Tallavel.CloudInventoryModule.Utilities.Api;
using Tallavel.InventoryModule.Exceptions;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using Tallavel.InventoryModule.Utilities.ScannerTypes;
using Tallavel.Storage;
using Tallavel.Utilities;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The inventory scan of this machine through the real scanner script (inventory_scan.py beside
    /// the module's DLL), and the cloud inventory uploads built from it (posts caught at HttpHelper.Send).
    /// </summary>
    [Collection("GlobalStore")]
    public class InventoryTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inventory_tests_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Func<string, string, string, string, HttpResponseMessage> _send = HttpHelper.Send;
        private readonly List<Tuple<string, JObject>> _posts = new List<Tuple<string, JObject>>();
        private readonly CloudInventoryStore _store;

        public InventoryTests()
        {
            GlobalStore.Instance = new GlobalStore(Path.Combine(_dir, "config.json"));
            _store = CloudInventoryStore.Load(_dir, "cloud_inventory_store.json");
            CloudApi.Store = _store;
            CloudApi.InventoryScanner = Scanner.Instance;
            HttpHelper.Send = (uri, payload, type, method) =>
            {
                lock (_posts) _posts.Add(Tuple.Create(uri, JObject.Parse(payload)));
                return new HttpResponseMessage(HttpStatusCode.OK);
            };
        }

        public void Dispose()
        {
            HttpHelper.Send = _send;
            GlobalStore.Instance = null;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Scan_ReadsThisMachineForTheCategoriesAsked()
        {
            var snap = Scanner.Instance.StartInventoryScan(InventoryCategory.Hardware | InventoryCategory.OperatingSystem | InventoryCategory.NetworkUsers);

            Assert.Equal(OsReleaseName(), snap.OperatingSystem.Caption);
            Assert.Equal(MemTotal(), snap.ComputerSystem.TotalPhysicalMemory);
            var nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up);
            Assert.Contains(nic.GetPhysicalAddress(), snap.NetworkInterfaces.Entries.Select(e => e.MacAddress));
            var root = snap.LogicalDisks.Entries.Single(d => d.Name == "/");
            Assert.Equal((ulong)new DriveInfo("/").TotalSize, root.Size);
            Assert.Contains(root.DiskIndex, snap.PhysicalDisks.Entries.Select(d => d.Index));
            Assert.Contains("root", snap.NetworkUsers.Entries.Select(u => u.Name));
            Assert.Empty(snap.Softwares.Entries);
        }

        [Fact]
        public void FullScan_PostsTheDeviceAndEachKindOfEntryToReset()
        {
            CloudApi.RunCloudInventoryScan();

            var post = Assert.Single(_posts);
            Assert.EndsWith("api/agent/cloud_inventory/reset", post.Item1);
            var entries = ((JArray)post.Item2["data"]).Cast<JObject>().ToList();
            Assert.Superset(new HashSet<string>
            {
                "device", "memory", "network_adapter", "user", "disk", "partition", "software_installation", "operating_system_instance"
            }, new HashSet<string>(entries.Select(e => (string)e["type"])));
            var device = entries.Single(e => (string)e["type"] == "device");
            Assert.Equal(Dns.GetHostName().Split('.')[0], (string)device["attributes"]["name"]);
            Assert.Equal(MemTotal(), (ulong)device["attributes"]["memory_total_size"]);
            Assert.Contains(entries, e => (string)e["type"] == "software_installation" && (string)e["attributes"]["name_found"] == "dpkg");
            Assert.Equal(OsReleaseName(), (string)entries.Single(e => (string)e["type"] == "operating_system_instance")["attributes"]["name_found"]);
            Assert.True(_store.HasSentData);
        }

        [Fact]
        public void DiffScan_PostsOnlyWhatChangedSinceTheLastScan()
        {
            CloudApi.RunCloudInventoryScan();
            // The last scan as if the machine had changed since: one package was installed, one
            // removed and one upgraded.
            var last = JObject.Parse(_store.LastScan);
            var software = (JArray)last["Software"];
            var installed = (string)software[0]["DisplayName"];
            software[0].Remove();
            var upgraded = software[0];
            upgraded["DisplayVersion"] = "0.0-old";
            software.Add(new JObject { ["DisplayName"] = "removed-package", ["DisplayVersion"] = "1.0" });
            _store.LastScan = last.ToString();
            _posts.Clear();

            CloudApi.RunCloudInventoryScanDiff();

            var post = Assert.Single(_posts);
            Assert.EndsWith("api/agent/cloud_inventory/diff", post.Item1);
            var changes = ((JArray)post.Item2["data"]).Cast<JObject>()
                .Where(e => (string)e["type"] != "device" && (string)e["type"] != "partition") // free space moves on its own
                .Select(e => (string)e["type"] + " " + (string)e["action"] + " " + (int)e["attributes"]["agent_entry_id"]).ToList();
            Assert.Equal(new[]
            {
                "software_installation create " + installed.GetHashCode(),
                "software_installation delete " + "removed-package".GetHashCode(),
                "software_installation update " + ((string)upgraded["DisplayName"]).GetHashCode()
            }, changes);
        }

        [Fact]
        public void Cancel_StopsTheScanRunningOrJustCommandedAndOnlyThatOne()
        {
            CloudApi.InventoryScanner = new CancelledScanner();
            Assert.Null(CloudApi.RunCloudInventoryScan());

            // A scan commanded in the same heartbeat as the cancel starts after it.
            CloudApi.InventoryScanner = Scanner.Instance;
            CloudApi.CancelCloudInventoryScan();
            Assert.Null(CloudApi.RunCloudInventoryScan());
            Assert.Empty(_posts);

            Assert.NotNull(CloudApi.RunCloudInventoryScan());
            Assert.Single(_posts);
        }

        [Fact]
        public void CancelScan_StopsTheRunningScript()
        {
            var script = WriteScript("slow.py", "import time\ntime.sleep(60)\n");
            var scan = Task.Run(() => new WinScanner().Run(script, new Dictionary<string, object>()));

            Assert.True(SpinWait.SpinUntil(WinScanner.CancelScan, 10000));
            Assert.True(scan.Wait(10000));
            Assert.Empty(scan.Result);
        }

        [Fact]
        public void FailingScript_Throws()
        {
            var script = WriteScript("fail.py", "import sys\nsys.exit(3)\n");

            Assert.Throws<ScannerException>(() => new WinScanner().Run(script, new Dictionary<string, object>()));
        }

        #region Helpers

        /// <summary>A scan during which the server's cancel command arrives.</summary>
        private class CancelledScanner : Scanner
        {
            public override Snapshot StartInventoryScan(InventoryCategory scanScope = InventoryCategory.All)
            {
                CloudApi.CancelCloudInventoryScan();
                return base.StartInventoryScan(scanScope);
            }
        }

        private string WriteScript(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string OsReleaseName()
        {
            return File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
        }

        private static ulong MemTotal()
        {
            var line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }

        #endregion
    }
}
