using System.Collections.Generic;
using System.Linq;
using Tallavel.CloudInventoryModule.Utilities.DataManipulation;
using Tallavel.InventoryModule.Storage.Snapshots;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The cloud inventory entries built from a snapshot given as plain data.
    /// </summary>
    [Collection("GlobalStore")]
    public class CloudInventoryConverterTests
    {
        [Fact]
        public void Convert_LinksEachPartitionOnlyToItsOwnDisk()
        {
            var snap = new Snapshot(new Dictionary<string, object>
            {
                ["DiskDrive"] = new List<object> { new Dictionary<string, object> { ["Index"] = 0 } },
                ["LogicalDisk"] = new List<object>
                {
                    new Dictionary<string, object> { ["Name"] = "C:", ["DiskIndex"] = 0 },
                    new Dictionary<string, object> { ["Name"] = "Z:", ["DiskIndex"] = 5 }
                }
            }, "full");

            var partitions = new CloudInventoryConverter(CloudInventorySerializer.Instance).Convert(snap)
                .Where(e => e.Type == "partition")
                .ToDictionary(e => (string)e["name"], e => e.Relationships["disk"].Entries.Single()["agent_entry_id"]);

            Assert.Equal(((int?)0).GetHashCode(), partitions["C:"]);
            Assert.Equal(-1, partitions["Z:"]);
        }
    }
}
