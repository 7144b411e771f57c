/*
 * Holds the connectivity settings (check frequency, URL entries, config version) and the latest
 * check results in a shared SimpleStore. Each new store becomes the shared Instance, and AddResult
 * and Clear share one lock.
 */
using Newtonsoft.Json;
using Tallavel.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Tallavel.ConnectivityModule.Storage
{
    public class ConnectivityStore : SimpleStore
    {
        const string CONNECTIVITY_KEY = "connectivity_module";
        private static ConnectivityStore _instance;

        /// <summary>
        /// Loads from file if necessary, otherwise constructs
        /// a new instance of the store.
        /// </summary>
        /// <param name="basePath">base directory of the store</param>
        /// <param name="path">where the store lives</param>
        public static ConnectivityStore Load(string basePath, string path)
        {
            return (ConnectivityStore)SimpleStore.Load(basePath, path, typeof(ConnectivityStore)); 
        }

        public static ConnectivityStore Instance
        {
            // This creates a store only when none has been constructed or assigned, since every
            // constructor registers itself here.
            get { return _instance ?? (_instance = new ConnectivityStore()); }
            set { _instance = value; }
        }

        public int ConfigVersion { get; set; }
        public int Frequency { get; set; }  

        [JsonIgnore]
        public TimeSpan FrequencyTimeSpan { get { return TimeSpan.FromMilliseconds(Frequency); } }

        public IList<ConnectivityEntry> UrlList { get; set; }
        public IDictionary<DateTime, IList<ConnectivityResult>> Results { get; set; }

        [JsonIgnore]
        public Mutex StoreLock { get; private set; }

        public ConnectivityStore() : this(null) { }

        public ConnectivityStore(string path) : base(path)
        {
            Key = CONNECTIVITY_KEY;
            // Because of this, the most recently constructed store replaces the shared one.
            Instance = this;

            Frequency = 60000;
            UrlList = new List<ConnectivityEntry>();
            Results = new Dictionary<DateTime, IList<ConnectivityResult>>();
            StoreLock = new Mutex();

            ConfigVersion = -1;
        }

        public void AddResult(ConnectivityResult[] results)
        {
            lock (StoreLock)
            {
                // Each batch is keyed by the current local time, and Dictionary.Add throws if that
                // exact timestamp is already present.
                Results.Add(DateTime.Now, results);
                // Only the three newest batches are kept: a fourth makes Count 4, so the oldest
                // key is removed, leaving 3.
                while (Results.Count > 3)
                {
                    Results.Remove(Results.Keys.Min());
                }
            }
        }

        public void Clear()
        {
            lock (StoreLock)
            {
                Results.Clear();
                UrlList.Clear();
            }
        }
    }
}
