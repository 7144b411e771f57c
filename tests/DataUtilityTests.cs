using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Tallavel.Types;
using Tallavel.Utilities;
using Tallavel.Utilities.JSON;
using Tallavel.Utilities.JSON.Converters;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The data helpers: finalizing a cloneable, the JSON helpers, a child's output, address
    /// ranges and nested dictionaries.
    /// </summary>
    public class DataUtilityTests
    {
        private class CountingCloneable : CloneableBase
        {
            public int Disposed;

            protected override void OnDisposed()
            {
                Disposed++;
            }
        }

        [Fact]
        public void FinalizingACloneableDisposesItOnce()
        {
            var cloneable = new CountingCloneable();
            GC.SuppressFinalize(cloneable);

            // What the finalizer thread runs for an instance that nobody disposed.
            cloneable.GetType().GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cloneable, null);

            Assert.Equal(1, cloneable.Disposed);
        }

        [Fact]
        public void JsonHelpersWriteDictionariesAndReadTheRequestedType()
        {
            var dictionary = new Dictionary<string, object> { { "a", 1 }, { "b", new Dictionary<string, object> { { "c", "d" } } } };
            Assert.Equal("{\"a\":1,\"b\":{\"c\":\"d\"}}", JsonConvert.SerializeObject(dictionary, new DictionaryConverter()));

            Assert.Equal(new List<int> { 1, 2 }, Assert.IsType<List<int>>(NewtonsoftSerializationUtility.FromJson(typeof(List<int>), "[1,2]")));
            Assert.Equal(5, Assert.IsType<int>(NewtonsoftSerializationUtility.FromJson(typeof(int), "5")));
        }

        [Fact]
        public void RunProcessKeepsOutputLargerThanThePipe()
        {
            var output = ProcessUtilities.RunProcess("/bin/sh", "-c \"seq 1 100000\"", TimeSpan.FromSeconds(10));

            Assert.True(output.Length > 65536);
            Assert.EndsWith("100000\n", output);
        }

        [Fact]
        public void AddressRangesHoldEveryAddress()
        {
            var network = new IpNetwork("192.168.1.0/24").GetNetworkAddresses().ToList();
            Assert.Equal(256, network.Count);
            Assert.Equal(IPAddress.Parse("192.168.1.255"), network.Last());

            Assert.Equal(new[] { IPAddress.Parse("10.0.0.1") }, new IpNetwork("10.0.0.1/32").GetNetworkAddresses());
            Assert.Equal(new[] { "fe80::", "fe80::1", "fe80::2", "fe80::3" },
                new IpNetwork(IPAddress.Parse("fe80::"), 126).GetNetworkAddresses().Select(a => a.ToString()));

            Assert.Equal(new[] { "127.255.255.254", "127.255.255.255", "128.0.0.0", "128.0.0.1" },
                NetworkAddressUtility.GetIpRangeAddresses("127.255.255.254", "128.0.0.1").Select(a => a.ToString()));
        }

        [Fact]
        public void SetValueStoresAtTheRootOfAnEmptyDictionary()
        {
            var data = new Dictionary<string, object>();
            NestedDictionaryUtility.SetValue(1, "a", data, null);
            NestedDictionaryUtility.SetValue(2, "b", data, new string[0]);

            Assert.Equal(1, data["a"]);
            Assert.Equal(2, data["b"]);
        }
    }
}
