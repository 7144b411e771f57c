using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Tallavel.CloudInventoryModule.Storage;
using Tallavel.Storage;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The stores on disk, the site key in the registry (under Mono: /etc/mono/registry) and DPAPI.
    /// </summary>
    [Collection("GlobalStore")]
    public class StoreTests : IDisposable
    {
        private const string SITE_KEY = "site-key-0123";
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store_tests_" + Guid.NewGuid().ToString("N"))).FullName;

        private string ConfigPath => Path.Combine(_dir, "config.json");

        public StoreTests()
        {
            GlobalStore.Instance = null;
            ClearRegistry();
        }

        public void Dispose()
        {
            GlobalStore.Instance = null;
            ClearRegistry();
            Directory.Delete(_dir, true);
        }

        private static void ClearRegistry()
        {
            using (var software = Registry.LocalMachine.OpenSubKey(GlobalStore.SOFTWARE, true))
            {
                software.DeleteSubKeyTree(GlobalStore.TALLAVEL, false);
            }
        }

        private GlobalStore Load()
        {
            // A fresh process: nothing carried over from the last instance.
            GlobalStore.Instance = null;
            return GlobalStore.Load(_dir, "config.json", register: false);
        }

        [Fact]
        public void Load_InAnEmptyFolderWritesTheDefaults()
        {
            Load();

            var saved = JObject.Parse(File.ReadAllText(ConfigPath));
            Assert.Equal("https://api.tallavel.example/agent-registrar/", (string)saved["BaseUrl"]);
            Assert.Equal(90000, (int)saved["HeartbeatPeriod"]);
        }

        [Fact]
        public void SiteKey_IsReadBackInPlainTextButKeptEncrypted()
        {
            File.WriteAllText(ConfigPath, "{ \"Key\": \"" + SITE_KEY + "\" }");

            Load().Save();

            Assert.DoesNotContain(SITE_KEY, File.ReadAllText(ConfigPath));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Tallavel\Agent Shell"))
            {
                var stored = (string)key.GetValue("Key");
                Assert.True(stored.Length >= GlobalStore.UNENCRYPTED_KEY_LENGTH);
                Assert.DoesNotContain(SITE_KEY, stored);
            }
            Assert.Equal(SITE_KEY, Load().Key);
        }

        [Theory]
        [InlineData(null)]      // the GUID is kept in the file
        [InlineData(SITE_KEY)]  // with a site key, in the registry
        public void Guid_SurvivesSaveAndReload(string siteKey)
        {
            File.WriteAllText(ConfigPath, new JObject { ["Key"] = siteKey }.ToString());
            var guid = Guid.NewGuid();
            var store = Load();
            store.Guid = guid;

            store.Save();

            Assert.Equal(guid, Load().Guid);
        }

        [Fact]
        public void ConfigurationListener_TakesTheServersBaseUrlAndTimeout()
        {
            var store = Load();

            store.ConfigurationListener(new JObject { ["baseUrl"] = "https://agents.example/registrar", ["httpTimeout"] = 1234 });

            Assert.Equal("https://agents.example/registrar/", store.BaseUrl);
            Assert.Equal(1234, store.HttpTimeout);
        }

        [Fact]
        public void ModuleStore_SectionsSurviveSaveAndReload()
        {
            var store = CloudInventoryStore.Load(_dir, "store.json");
            store.ScanScheduleHours = 6;
            store.HasSentData = true;

            store.Save();

            var reloaded = CloudInventoryStore.Load(_dir, "store.json");
            Assert.Equal(6, reloaded.ScanScheduleHours);
            Assert.True(reloaded.HasSentData);
        }

        [Fact]
        public void GlobalStore_ReloadsWhenAnotherProcessRewritesTheFile()
        {
            File.WriteAllText(ConfigPath, "{ \"Key\": \"" + SITE_KEY + "\" }");
            var guid = Guid.NewGuid();
            var store = Load();
            store.Guid = guid;
            store.Save();

            var config = JObject.Parse(File.ReadAllText(ConfigPath));
            config["HttpTimeout"] = 1234;
            File.WriteAllText(ConfigPath, config.ToString());

            Assert.True(SpinWait.SpinUntil(() => GlobalStore.Instance.HttpTimeout == 1234, 10000));
            // The GUID lives in the registry when there is a site key, not in the file.
            Assert.Equal(guid, GlobalStore.Instance.Guid);
        }
    }
}
