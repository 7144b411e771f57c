using System;
using System.IO;
using Newtonsoft.Json;
using Tallavel.Storage;
using System.Threading;

namespace Tallavel.InventoryModule.Storage
{
    public class InventoryStore : SimpleStore
    {
        private const string INVENTORY_KEY = "inventory_module";
        #region Singleton
        static InventoryStore _instance = null;
        public static InventoryStore Load(string basePath, string path) { return (InventoryStore) InventoryStore.Load(basePath, path, typeof(InventoryStore)); }
        public static InventoryStore Instance
        {
            get { 
                // The parameterless constructor already registers itself as the instance, so this
                // assignment stores the same object.
                if(null == _instance)
                    _instance = new InventoryStore();
                return _instance; 
            }
            private set { _instance = value; }
        }
        #endregion

        #region cloud service settings
        public bool CloudServiceDetectionEnabled { get; set; }
        public string CloudServiceDetectionWhitelistUrl { get; set; }
        /// <summary>
        /// Derived flags are not saved; an empty address counts as absent.
        /// </summary>
        [JsonIgnore]
        public bool HasCloudServiceDetectionWhitelistUrl { get {
                return !String.IsNullOrEmpty(CloudServiceDetectionWhitelistUrl);
            } }

        public string CloudServiceDetectionBlacklistUrl { get; set; }

        [JsonIgnore]
        public bool HasCloudServiceDetectionBlacklistUrl { get { return !String.IsNullOrEmpty(CloudServiceDetectionBlacklistUrl); } }

        #endregion

        #region browser history collection

        /// <summary>
        /// regular expression to filter browserhistory collection on
        /// </summary>
        public string BrowserHistoryRegexUrl { get; set; }

        [JsonIgnore]
        public bool HasBrowserHistoryRegexUrl { get { return !String.IsNullOrEmpty(BrowserHistoryRegexUrl); } }
        #endregion

        /// <summary>
        /// Kept out of the saved file; each instance gets its own new mutex.
        /// </summary>
        [JsonIgnore]
        public Mutex StoreLock { get; private set; }


        public InventoryStore() : this(null)
        {}

        /// <summary>
        /// Path.Combine throws if either part is null.
        /// </summary>
        public InventoryStore(string basePath, string path) : this(System.IO.Path.Combine(basePath, path))
        { }

        public InventoryStore(string path) : base(path)
        {
            this.Key = INVENTORY_KEY;
            // Every construction replaces the shared instance, so the most recently built or
            // loaded store is the one Instance returns.
            InventoryStore.Instance = this;
            // Detection is on unless saved settings turn it off.
            CloudServiceDetectionEnabled = true;

            this.StoreLock = new Mutex();
        }
    }
}
