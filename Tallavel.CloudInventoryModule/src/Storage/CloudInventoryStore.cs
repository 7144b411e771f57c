/*
 * Keeps the cloud inventory module's saved settings and scan state in one SimpleStore section.
 * Each typed property reads a saved value or falls back to a built-in default. Load reads the
 * store and also publishes it as the static Instance, which the scan code uses. The JSON-ignored
 * TimeSpan properties are views computed from the stored numbers and are not saved themselves.
 * LastScan holds the serialized data of the last uploaded scan, and HasSentData records that an
 * upload has succeeded.
 */
using Tallavel.Storage;
using Tallavel.Utilities;
using System;
using System.IO;
using Newtonsoft.Json;

namespace Tallavel.CloudInventoryModule.Storage
{
    public class CloudInventoryStore : SimpleStore
    {
        private const string KEY = "cloud_inventory_module";
        private static readonly TimeSpan _scanTimeoutDefault = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan _scanScheduleIntervalDefault = TimeSpan.FromDays(1);

        /// <summary>
        /// Null until Load runs; code that reads Instance before then gets nothing.
        /// </summary>
        public static CloudInventoryStore Instance { get; private set; }

        public static CloudInventoryStore Load(string basePath, string path)
        {
            var obj = (CloudInventoryStore)Load(basePath, path, typeof(CloudInventoryStore));
            Instance = obj;
            return obj;
        }

        /// <summary>
        /// JSON text of the scan data from the last upload that got a response; the diff scan
        /// parses it and compares the new scan against it.
        /// </summary>
        public virtual string LastScan { get; set; }

        public virtual int ScanTimeoutMinutes
        {
            get
            {
                return Get(KEY, "scan_timeout", _scanTimeoutDefault.TimeoutFromTimespan());
            }
            set
            {
                Set(KEY, "scan_timeout", value);
            }
        }

        [JsonIgnore]
        public virtual TimeSpan ScanTimeoutTimeSpan
        {
            get
            {
                return TimeSpan.FromMilliseconds(ScanTimeoutMinutes);
            }
            set
            {
                ScanTimeoutMinutes = (int)value.TotalMilliseconds;
            }
        }

        /// <summary>
        /// False until an upload first gets a response; CloudApi sets it, and the scheduled job
        /// reads it only to choose its log line.
        /// </summary>
        public virtual bool HasSentData {
            get {
                return Get(KEY, "has_sent_data", false);
            } set {
                Set(KEY, "has_sent_data", value);
            }
        }

        public virtual int ScanScheduleHours
        {
            get
            {
                // The default is 24, the whole hours in one day.
                return Get(KEY, "scan_schedule_hours", (int)_scanScheduleIntervalDefault.TotalHours);
            }
            set
            {
                Set(KEY, "scan_schedule_hours", value);
            }
        }

        [JsonIgnore]
        public virtual TimeSpan ScanScheduleTimeSpan
        {
            get
            {
                return TimeSpan.FromHours(ScanScheduleHours);
            }
            set
            {
                // Stored as whole hours, so any fraction is dropped: 90 minutes is saved as 1.
                ScanScheduleHours = (int)value.TotalHours;
            }
        }

        /// <summary>
        /// Relative paths used when no endpoint has been saved. They are instance fields, so each
        /// store object has its own copy.
        /// </summary>
        public string DEFAULT_FULL_PAYLOAD_ENDPOINT = "api/agent/cloud_inventory/reset";
        public string DEFAULT_DIFF_PAYLOAD_ENDPOINT = "api/agent/cloud_inventory/diff";

        public virtual string FullPayloadEndpoint
        {
            get
            {
                return Get(KEY, "full_payload_endpoint", DEFAULT_FULL_PAYLOAD_ENDPOINT);
            }
            set
            {
                Set(KEY, "full_payload_endpoint", value );
            }
        }

        public virtual string DiffPayloadEndpoint
        {
            get
            {
                return Get(KEY, "diff_payload_endpoint", DEFAULT_DIFF_PAYLOAD_ENDPOINT);
            }
            set
            {
                Set(KEY, "diff_payload_endpoint", value);
            }
        }

        public CloudInventoryStore() : this(null)
        {
        }

        public CloudInventoryStore(string basePath, string path) : this(Path.Combine(basePath, path))
        {
        }

        public CloudInventoryStore(string path)
            : base(path)
        {
            // Sets the inherited Key to the same section name that every accessor above passes.
            Key = KEY;
        }
    }
}
