using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Tallavel.Utilities;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The value helpers: comparing, copying, converting and counting. One case switches the local time
    /// zone, hence the shared collection.
    /// </summary>
    [Collection("GlobalStore")]
    public class ValueUtilityTests
    {
        public enum Colour
        {
            [Description("Dark red")]
            Red = 1,
            [Description("Sea green")]
            Green = 2,
        }

        [Fact]
        public void ArrayCompare_AShorterPrefixSortsFirst()
        {
            Assert.True(ArrayUtility.Compare(new[] { 1, 2 }, new[] { 1, 2, 3 }) < 0);
            Assert.True(ArrayUtility.Compare(new[] { 1, 2, 3 }, new[] { 1, 2 }) > 0);
            Assert.Equal(0, ArrayUtility.Compare(new[] { 1, 2 }, new[] { 1, 2, 3 }, 0, 2));
        }

        [Fact]
        public void ListCompareAndSubset_AShorterPrefixSortsFirstAndTheSubsetIsACopy()
        {
            Assert.Equal(-1, ListUtility.Compare(new List<int> { 1, 2 }, new List<int> { 1, 2, 3 }));
            Assert.Equal(1, ListUtility.Compare(new List<int> { 1, 2, 3 }, new List<int> { 1, 2 }));
            Assert.Equal(0, ListUtility.Compare(new List<int> { 1, 2 }, new List<int> { 1, 2, 3 }, 0, 2));

            var list = new List<int> { 1, 2, 3 };
            var subset = ListUtility.Subset(list, 0, 5);
            Assert.NotSame(list, subset);
            Assert.Equal(list, subset);
        }

        [Fact]
        public void FileLock_WaitsForAnotherProcessesLockAndCountsReadOnlyStreams()
        {
            var target = Path.Combine(Path.GetTempPath(), "value_tests_" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(target, new byte[0]);
            ConcurrencyUtility.CheckLockFileExists(target);
            var lockFile = Path.Combine(IoUtility.GetCommonAppDataPath(true), "locks", ConcurrencyUtility.FilePathGetLockName(target));
            var other = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            try
            {
                // Lock byte, PID length, PID: the lock is held by another live process until it ends.
                var pid = BitConverter.GetBytes(other.Id);
                File.WriteAllBytes(lockFile, new byte[] { 1, (byte)pid.Length, pid[0], pid[1], pid[2], pid[3] });
                Task.Delay(1000).ContinueWith(t => other.Kill());

                var ran = false;
                ConcurrencyUtility.ExecuteWithFileLocked(target, () => ran = true, TimeSpan.FromSeconds(20));
                Assert.True(ran);

                using (var fs = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Assert.Equal(1, ConcurrencyUtility.FileStreamLock(fs));
                    Assert.Equal(2, ConcurrencyUtility.FileStreamLock(fs));
                    Assert.Equal(1, ConcurrencyUtility.FileStreamUnLock(fs));
                }
            }
            finally
            {
                if (!other.HasExited)
                {
                    other.Kill();
                }
                other.Dispose();
                File.Delete(lockFile);
                File.Delete(target);
            }
        }

        [Fact]
        public void CompareDatesOnly_ALocalAndAUtcTimeOnTheSameLocalDayAreEqual()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var local = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Local);
                Assert.Equal(0, DateTimeUtility.CompareDatesOnly(local, new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc)));
                Assert.Equal(-1, DateTimeUtility.CompareDatesOnly(local, new DateTime(2020, 1, 1, 16, 0, 0, DateTimeKind.Utc)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void EnumFromDescription_AnUnknownDescriptionGivesTheDefault()
        {
            Assert.Equal(Colour.Green, EnumUtility.EnumGetFromDescription<Colour>("sea green"));
            Assert.Equal(default(Colour), EnumUtility.EnumGetFromDescription<Colour>("blue"));
            Assert.Equal(default(Colour), EnumUtility.EnumGetFromDescription<Colour>(""));
            Assert.Equal(default(Colour), EnumUtility.EnumGetFromDescription<Colour, DescriptionAttribute>("blue"));
        }

        [Fact]
        public void SafeValue_GenericGivesTheDefaultAndFloatTakesWhatDecimalCannot()
        {
            Assert.Equal(7, SafeValue.Generic<int>(null, 7));
            Assert.Equal(7, SafeValue.Generic<int>(DBNull.Value, 7));
            Assert.Equal(0, SafeValue.Generic(typeof(int), "x", null));
            Assert.False((bool)SafeValue.Generic(typeof(bool), "x", null));
            Assert.Equal(default(DateTime), SafeValue.Generic(typeof(DateTime), "x", null));

            Assert.Equal(1e30f, SafeValue.Float(1e30f, -1));
            Assert.Equal(1e30f, SafeValue.Float(1e30, -1));
            Assert.Equal(100000f, SafeValue.Float("1e5", -1));
            Assert.True(float.IsNaN(SafeValue.Float(double.NaN, -1)));
        }

        [Fact]
        public void TimeSpanAdd_SkipsNullSpans()
        {
            Assert.Equal(TimeSpan.FromMinutes(3), TimeSpanUtility.Add(TimeSpan.FromMinutes(1), null, TimeSpan.FromMinutes(2)));
        }

        [Fact]
        public void RegDwordVersion_ReadsMajorMinorAndBuildBytes()
        {
            Assert.Equal(new Version(1, 2, 3), WinSoftwareItem.RegDwordIntegerVersionParse(0x01020003));
            Assert.Equal(new Version(1, 2, 0x1234), WinSoftwareItem.RegDwordIntegerVersionParse(0x01021234));
            Assert.Equal(new Version(1, 20, 3), WinSoftwareItem.RegDwordIntegerVersionParse(0x01140003));
            Assert.Equal(new Version(16, 0, 9200), WinSoftwareItem.RegDwordIntegerVersionParse(0x100023F0));
        }
    }
}
