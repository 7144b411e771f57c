using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// Snapshots built from scan data: their entries, fusing and diffs; and the antivirus readers.
    /// </summary>
    public class SnapshotTests
    {
        [Fact]
        public void Entries_ReadTheirScanData()
        {
            // A second partition starts past 4 GiB.
            var snap = new Snapshot(new Dictionary<string, object>
            {
                ["LogicalDisk"] = new List<object> { new Dictionary<string, object> { ["Name"] = "D:", ["StartingOffset"] = 5368709120L } }
            }, "inventory");
            Assert.Equal<ulong?>(5368709120UL, snap.LogicalDisks.Entries.Single().StartingOffset);

            // A collection whose entries lie inside a list element.
            var data = new Dictionary<string, object> { ["Hosts"] = new List<object> { new Dictionary<string, object>() } };
            var disks = new HostDiskList(data);
            disks.CreateAppendEmptyEntry().Name = "C:";
            Assert.Equal("C:", disks.Entries.Single().Name);
        }

        [Fact]
        public void FuseSnapshots_TakesTheLaterFilledSectionsAndKeepsTheEarlierOverEmptyOnes()
        {
            var first = new Snapshot(new Dictionary<string, object>
            {
                ["ComputerSystem"] = new Dictionary<string, object> { ["Name"] = "old" },
                ["OperatingSystem"] = new Dictionary<string, object> { ["Caption"] = "Linux" },
                ["LogicalDisk"] = new List<object> { new Dictionary<string, object> { ["Name"] = "/" } }
            }, "inventory");
            var second = new Snapshot(new Dictionary<string, object>
            {
                ["ComputerSystem"] = new Dictionary<string, object> { ["Name"] = "new" },
                ["OperatingSystem"] = new Dictionary<string, object>(),
                ["LogicalDisk"] = new List<object>()
            }, "inventory");

            var fused = Snapshot.FuseSnapshots(first, second);

            Assert.Equal("new", fused.ComputerSystem.Name);
            Assert.Equal("Linux", fused.OperatingSystem.Caption);
            Assert.Equal("/", fused.LogicalDisks.Entries.Single().Name);
        }

        [Fact]
        public void GetDiff_ReportsTheChangedFields()
        {
            // No previous entry: each field with a value is updated.
            var snap = new Snapshot(new Dictionary<string, object>
            {
                ["ComputerSystem"] = new Dictionary<string, object> { ["Name"] = "host" }
            }, "inventory");
            var diff = snap.ComputerSystem.GetDiff(null);
            Assert.Equal("host", ((IDictionary<string, object>)diff["Updated"])["Name"]);

            // A list of strings given by a marked method.
            var before = Tagged("a");
            var after = Tagged("b");
            Assert.False(after.Equals(before));
            Assert.Equal(new List<string> { "b" }, ((IDictionary<string, object>)after.GetDiff(before)["Updated"])["Tags"]);
            Assert.True(Tagged("a").Equals(before));
        }

        [Fact]
        public void Ca_ReadsTheDateOfTheLastUpdateFromItsLog()
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CA\Consumer\CCube\ccupdateLog.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            File.WriteAllLines(logPath, new[]
            {
                DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd") + " 10:00:00 Updating has completed successfully.",
                DateTime.Today.ToString("yyyy-MM-dd") + " 10:00:00 Updating has completed successfully."
            });
            try
            {
                Assert.Equal(1, new Ca(new Software(), "CA Anti-Virus", "CA", "1.0").UpToDate);
            }
            finally
            {
                File.Delete(logPath);
            }
        }

        #region Helpers

        private class HostDiskList : SnapshotEntryCollection<LogicalDisk>
        {
            public HostDiskList(IDictionary<string, object> dataModel) : base(dataModel, new[] { "Hosts", "0", "LogicalDisk" }) { }

            public override object GetIdentifyingField(LogicalDisk entry)
            {
                return entry.Name;
            }

            public override string GetIdentifyingFieldName(LogicalDisk entry)
            {
                return "Name";
            }
        }

        public class TaggedEntry : SnapshotEntry
        {
            [SnapshotField("Tags")]
            public List<string> Tags()
            {
                return GetSnapshotListValue<string>("Tags").ToList();
            }
        }

        private static TaggedEntry Tagged(string tag)
        {
            var data = new Dictionary<string, object> { ["Tagged"] = new Dictionary<string, object> { ["Tags"] = new List<object> { tag } } };
            return SnapshotEntry.Create<TaggedEntry>(data, new[] { "Tagged" }, true);
        }

        #endregion
    }
}
