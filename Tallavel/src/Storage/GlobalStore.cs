/*
 * Holds the agent's global settings in a store whose members are serialised with Newtonsoft
 * attributes, and keeps one shared instance of it, while the identity pair of Key and GUID can
 * live under SOFTWARE\Tallavel\Agent Shell in the local machine registry instead of the file. Load
 * builds the store, reads or seeds the registry values, decrypts a long key and publishes the
 * result through Instance, whose setter carries the key and listener registration from the old
 * instance to the new one. Saving runs BeforeSave, which stashes Key and GUID, pushes them to the
 * registry when it is in use and blanks or encrypts them for the file, then AfterSave, which
 * restores the stashed values. An "agent_config" listener updates URL, timing and version
 * settings, and a change to the store file reloads and republishes the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using Tallavel.Modules;
using Tallavel.Security;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using TelemetryApi = Tallavel.Utilities.Api.TelemetryApi;

namespace Tallavel.Storage
{
    public class GlobalStore : SimpleStore
    {
        #region Constants
        /// <summary>
        /// Together these three names form the registry path HKLM\SOFTWARE\Tallavel\Agent Shell
        /// that every registry method walks.
        /// </summary>
        public const string SOFTWARE = "SOFTWARE";
        public const string TALLAVEL = "Tallavel";
        public const string AGENT_SHELL = "Agent Shell";
        /// <summary>
        /// Length threshold for telling key forms apart: keys at least this long are treated as
        /// already encrypted and get decrypted, while keys up to this length are encrypted before
        /// they are written.
        /// </summary>
        public const int UNENCRYPTED_KEY_LENGTH = 60;
        /// <summary>
        /// Floor for the heartbeat period in milliseconds, so 90000 means 90 seconds.
        /// </summary>
        private const int HEARTBEAT_INTERVAL_MINIMUM = 90000;
        #endregion

        #region Private Fields
        [JsonIgnore]
        private static GlobalStore _instance;

        [JsonIgnore]
        private static readonly object _instanceSyncLock = new object();

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once a Key has been read from or written to the registry; BeforeSave then keeps Key
        /// and GUID out of the file and writes them to the registry instead.
        /// </summary>
        [JsonIgnore]
        private bool _usingRegistry;

        /// <summary>
        /// Backing field for Guid; the registry, InvalidateGuid and BeforeSave write it directly,
        /// so those paths skip the setter's logging and its StartupGuid capture.
        /// </summary>
        [JsonIgnore]
        private Guid _internalGuid;

        /// <summary>
        /// Key and GUID as they stood before BeforeSave blanked or encrypted them, restored by
        /// AfterSave.
        /// </summary>
        [JsonIgnore]
        private Guid _temporaryGuid;

        [JsonIgnore]
        private string _temporaryKey;

        private string _baseUrl;
        #endregion

        /// <summary>
        /// The store is only published through Instance after the registry read and the key
        /// decryption, so the shared instance never holds the encrypted key read from disk. With
        /// registryAccess false, a registry that holds no key is left untouched.
        /// </summary>
        public static GlobalStore Load(string basePath, string path, bool register = true, bool decrypt = true, bool registryAccess = true)
        {
            var store = (GlobalStore) Load(basePath, path, typeof(GlobalStore));

            if (register)
            {
                store.RegisterListener();
            }

            // ReadRegistryValues returns true only when a Key was found, so a missing key triggers
            // a write that seeds the registry from the file's values.
            if (!store.ReadRegistryValues() && registryAccess)
            {
                store.WriteRegistryValues();
            }

            if (decrypt && !string.IsNullOrWhiteSpace(store.Key) && store.Key.Length >= UNENCRYPTED_KEY_LENGTH)
            {
                var decrypted = StringEncryption.FromSecureString(StringEncryption.DecryptString(store.Key, DataProtectionScope.LocalMachine));
                // A null result leaves the still-encrypted key in place rather than wiping it.
                if (decrypted != null)
                {
                    store.Key = decrypted;
                }
            }

            Instance = store;

            return store;
        }

        public static GlobalStore Instance
        {
            get => _instance;
            // Swapping instances moves the previous Key onto the new store when the new one would
            // otherwise lose it, and re-registers the configuration listener on the new store if
            // the old one held it. Assigning null unregisters the old store and leaves no
            // instance.
            set
            {
                if (value == _instance)
                {
                    return;
                }

                lock (_instanceSyncLock)
                {
                    string key = null;
                    var registerNewInstance = false;

                    if (_instance != null)
                    {
                        key = _instance.Key;
                        _instance.IsSingletonInstance = false;

                        if (_instance.IsListenerRegistered)
                        {
                            registerNewInstance = true;
                            _instance.UnregisterListener();
                        }
                    }

                    _instance = value;

                    if (_instance == null)
                    {
                        return;
                    }

                    if (!string.IsNullOrEmpty(key))
                    {
                        // A non-empty key from the old instance overrides whatever the new store
                        // loaded.
                        _instance.Key = key;
                    }

                    _instance.IsSingletonInstance = true;

                    if (registerNewInstance)
                    {
                        _instance.RegisterListener();
                    }
                }
            }
        }

        #region Properties
        [JsonIgnore]
        public Guid StartupGuid { get; private set; }

        [JsonIgnore]
        public bool RegistryKeyEncrypted { get; set; }

        public Guid Guid
        {
            get => _internalGuid;
            set
            {
                // Empty GUIDs are ignored here, so clearing goes through InvalidateGuid, which
                // writes the field directly.
                if (value == Guid.Empty || value == _internalGuid)
                {
                    return;
                }

                lock (StoreMutex)
                {
                    _logger.Debug("Setting GUID to {0}", value.ToString());

                    _internalGuid = value;

                    if (StartupGuid == Guid.Empty)
                    {
                        StartupGuid = value;
                    }
                }
            }
        }

        [JsonIgnore]
        public bool HasGuid => Guid != Guid.Empty;

        public IList<string> AddModules { get; set; }

        public string BaseUrl
        {
            get => _baseUrl;
            // A value with no trailing '/' or platform separator gets "/" appended; null and empty
            // values are stored as they are.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (!value.EndsWith(Path.DirectorySeparatorChar.ToString()) && !value.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    {
                        value += "/";
                    }
                }

                _baseUrl = value;
            }
        }

        public int ConfigurationVersion { get; set; }

        public Dictionary<string, object> Data { get; set; }

        public bool Disabled { get; set; }

        public bool EnableDebug { get; set; }

        public IList<string> EnabledModules { get; set; }

        public int GuidFailureCount { get; set; }

        public int HeartbeatPeriod { get; set; }

        [JsonIgnore]
        public TimeSpan HeartbeatIntervalTimeSpan
        {
            // The period is raised to at least 90000 ms and multiplied by ten while Disabled. For
            // example, a HeartbeatPeriod of 60000 becomes 90000, and 900000 ms, or fifteen
            // minutes, when disabled.
            get
            {
                var interval = Math.Max(HeartbeatPeriod, HEARTBEAT_INTERVAL_MINIMUM);
                if (Disabled)
                {
                    interval = interval * 10;
                }
                return TimeSpan.FromMilliseconds(interval);
            }
        }

        public int HttpTimeout { get; set; }

        [JsonIgnore]
        public TimeSpan HttpTimeoutTimeSpan => TimeSpan.FromMilliseconds(HttpTimeout);

        public IList<InstallationStub> InstallModules { get; set; }

        public string Key { get; set; }

        public string ModuleConfigurations { get; set; }

        public IList<RemovalStub> RemoveModules { get; set; }

        public bool ReportedFailure { get; set; }

        public int RestartCount { get; set; }

        public int UpdateAttempts { get; set; }

        public DateTime UpdateAttemptTimestamp { get; set; }

        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        [JsonIgnore]
        public bool HasVersion => Version != null && Version != SafeValue.VersionZero;

        public bool LogAllHeartbeats { get; set; }
        public bool LogAllScans { get; set; }
        #endregion

        public GlobalStore() 
            : this(null)
        {
        }

        public GlobalStore(string basePath, string path)
            : this(Path.Combine(basePath, path))
        {
        }

        /// <summary>
        /// The first store ever built claims Instance before its defaults are set; later stores
        /// only become the instance through Load or an explicit assignment.
        /// </summary>
        public GlobalStore(string path)
            : base(path)
        {
            if (Instance == null)
            {
                Instance = this;
            }

            AddModules = new List<string>();
            BaseUrl = "https://api.tallavel.example/agent-registrar/";
            ConfigurationVersion = 0;
            Data = new Dictionary<string, object>();
            Disabled = false;
            EnableDebug = false;
            EnabledModules = new List<string>();
            // Assigning Guid.Empty is ignored by the setter, so the field keeps its default of
            // empty.
            Guid = Guid.Empty;
            GuidFailureCount = 0;
            InstallModules = new List<InstallationStub>();
            HeartbeatPeriod = HEARTBEAT_INTERVAL_MINIMUM;
            HttpTimeout = 5000;
            Key = null;
            RemoveModules = new List<RemovalStub>();
            ReportedFailure = false;
            RestartCount = 0;
            _temporaryGuid = System.Guid.Empty;
            UpdateAttempts = 0;
            UpdateAttemptTimestamp = DateTime.MinValue;

            // Normalises the default URL so it goes through the same https and slash rules as
            // configured values.
            ScrubBaseUrl();
        }

        public object this[string key]
        {
            // Reads go straight to the dictionary, so an unknown key throws rather than returning
            // null.
            get => Data[key];
            set => Data[key] = value;
        }

        /// <summary>
        /// The key is cleared and the GUID invalidated before the registry values and the whole
        /// Agent Shell key are removed, so the registry writes made by InvalidateGuid are deleted
        /// again right away.
        /// </summary>
        public override void Delete()
        {
            Key = "";
            InvalidateGuid();
            RemoveRegistryValues();
            RemoveRegistryKey();

            base.Delete();
        }

        /// <summary>
        /// Clears the GUID and writes it to the registry at once, which stores the all-zero GUID
        /// string; ReadRegistryValues ignores that value on the next read.
        /// </summary>
        public void InvalidateGuid()
        {
            _internalGuid = System.Guid.Empty;
            WriteRegistryValues();
        }

        public void AddRequiredPackage(string package)
        {
            if (AddModules.Contains(package) == false)
            {
                AddModules.Add(package);
            }
        }

        #region API Callbacks
        /// <summary>
        /// Each setting read from the dynamic config passes a fallback: the current BaseUrl, or the
        /// same defaults the constructor uses. Any failure is reported and logged, and the
        /// remaining settings keep their earlier values.
        /// </summary>
        public void ConfigurationListener(dynamic config)
        {
            try
            {
                BaseUrl = Extract<string>(config["baseUrl"], BaseUrl);
                HeartbeatPeriod = Extract<int>(config["heartbeatPeriod"], HEARTBEAT_INTERVAL_MINIMUM);
                HttpTimeout = Extract<int>(config["httpTimeout"], 5000);
                ConfigurationVersion = Extract<int>(config["version"], 0);

                ScrubBaseUrl();
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "There was an error while attempting to update the configuration");
            }
        }
        #endregion

        #region Registry
        /// <summary>
        /// The parent keys are opened read-only and only the last key honours writable. A missing
        /// parent makes the next OpenSubKey call throw on null, which is caught and turns into a
        /// null return.
        /// </summary>
        private RegistryKey GetRegistryKey(bool writable = false)
        {
            try
            {
                var machineKey = Registry.LocalMachine.OpenSubKey(SOFTWARE);
                var softwareKey = machineKey.OpenSubKey(TALLAVEL);
                var shellKey = softwareKey.OpenSubKey(AGENT_SHELL, writable);
                if (shellKey == null)
                {
                    _logger.Info("The expected registry key was not found");
                }
                return shellKey;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Something went wrong while reading the registry:");
            }
            return null;
        }

        public bool ReadRegistryValues()
        {
            // Only a found Key makes this true; a GUID alone is loaded but does not count.
            var hadGuidOrKey = false;

            try
            {
                using (var registryKey = GetRegistryKey())
                {
                    if (registryKey != null)
                    {
                        var guid = (string)registryKey.GetValue("GUID");
                        var key = (string)registryKey.GetValue("Key");

                        if (string.IsNullOrEmpty(key) == false)
                        {
                            Key = key;
                            // Whether the stored key is taken as encrypted is decided by length
                            // alone, using the same threshold as Load.
                            RegistryKeyEncrypted = Key.Length >= UNENCRYPTED_KEY_LENGTH;
                            hadGuidOrKey = true;
                            _usingRegistry = true;
                        }

                        // A malformed GUID string throws here and lands in the catch, after any
                        // Key has already been applied.
                        if (string.IsNullOrEmpty(guid) == false && Guid.Parse(guid) != Guid.Empty)
                        {
                            _internalGuid = Guid.Parse(guid);
                            // don't need to set _usingRegistry = true here as we would already be using the registry as long as the key is there
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Something went wrong while reading the registry:");
            }

            return hadGuidOrKey;
        }

        public void RemoveRegistryValues()
        {
            try
            {
                using (var registryKey = GetRegistryKey(true))
                {
                    if (registryKey == null)
                    {
                        return;
                    }

                    // Both deletes sit in one try, so a failure on the first one skips the second.
                    registryKey.DeleteValue("GUID");
                    registryKey.DeleteValue("Key");
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Something went wrong while deleting registry values:");
            }
        }

        public void RemoveRegistryKey()
        {
            try
            {
                // Removes the whole Agent Shell subtree; the false argument lets a missing subtree
                // pass without error.
                Registry.LocalMachine.OpenSubKey(SOFTWARE).OpenSubKey(TALLAVEL, true).DeleteSubKeyTree(AGENT_SHELL, false);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Something went wrong while deleting registry key:");
            }
        }

        /// <summary>
        /// Walks from SOFTWARE down to Agent Shell with write access and creates each level that is
        /// missing, reopening it writable. The GUID is always written, and the Key only when it is
        /// not null.
        /// </summary>
        public void WriteRegistryValues(bool encryptKey = true)
        {
            try
            {
                string[] parentFolders = new string[] { TALLAVEL, AGENT_SHELL };

                var lastSubkey = Registry.LocalMachine.OpenSubKey(SOFTWARE, true);
                foreach (var folder in parentFolders)
                {
                    var subkey = lastSubkey.OpenSubKey(folder, true);
                    if (subkey == null)
                    {
                        _ = lastSubkey.CreateSubKey(folder);
                        subkey = lastSubkey.OpenSubKey(folder, true);
                    }
                    lastSubkey = subkey;
                }
                if (lastSubkey != null)
                {
                    lastSubkey.SetValue("GUID", Guid.ToString(), RegistryValueKind.String);
                    if (Key != null)
                    {
                        if (encryptKey)
                        {
                            // Keys up to the threshold are encrypted here, and longer ones are
                            // written as they are because they count as already encrypted.
                            lastSubkey.SetValue("Key", Key.Length <= UNENCRYPTED_KEY_LENGTH ? StringEncryption.EncryptString(Key) : Key, RegistryValueKind.String);
                        }
                        else
                        {
                            lastSubkey.SetValue("Key", Key, RegistryValueKind.String);
                        }
                        // Writing a key switches later saves to registry mode.
                        _usingRegistry = true;
                    }
                } 
                else
                {
                    _logger.Info("The expected registry key was not found");
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Something went wrong while writing to the registry:");
            }
        }
        #endregion

        public void RemoveRequiredPackage(string package)
        {
            if (AddModules.Contains(package))
            {
                AddModules.Remove(package);
            }
        }

        /// <summary>
        /// Removes duplicates from AddModules and EnabledModules, keeping the first occurrence and
        /// its order, and returns the union of both lists. For example, AddModules [a, b, a] with
        /// EnabledModules [b, c] become [a, b] and [b, c], and the method returns [a, b, c].
        /// </summary>
        public IList<string> ScrubModuleLists()
        {
            var allModules = new List<string>();

            var deduped = new List<string>();
            foreach (var addModule in AddModules)
            {
                if (!deduped.Contains(addModule))
                {
                    deduped.Add(addModule);
                }

                if (!allModules.Contains(addModule))
                {
                    allModules.Add(addModule);
                }
            }

            AddModules = deduped;

            deduped = new List<string>();
            foreach (var enabledModule in EnabledModules)
            {
                if (!deduped.Contains(enabledModule))
                {
                    deduped.Add(enabledModule);
                }

                if (!allModules.Contains(enabledModule))
                {
                    allModules.Add(enabledModule);
                }
            }

            EnabledModules = deduped;

            return allModules;
        }

        /// <summary>
        /// An update is allowed when none has been attempted yet, or when the last attempt was more
        /// than eight hours ago in local time. With three attempts and the last one five hours ago,
        /// it returns false.
        /// </summary>
        public bool TryUpdate()
        {
            if (UpdateAttempts == 0 || (DateTime.Now.Subtract(UpdateAttemptTimestamp).TotalHours > 8))
            {
                return true;
            }

            return false;
        }

        private void ScrubBaseUrl()
        {
            BaseUrl = BaseUrl.Replace("http://", "https://");

            if (!BaseUrl.StartsWith("https://"))
            {
                BaseUrl = "https://" + BaseUrl;
            }

            if (!BaseUrl.EndsWith("/"))
            {
                BaseUrl += "/";
            }
        }

        protected override void AfterSave(bool success)
        {
            base.AfterSave(success);

            // A key long enough to count as encrypted is decrypted back for use in memory.
            if (!string.IsNullOrWhiteSpace(Key) && Key.Length >= UNENCRYPTED_KEY_LENGTH)
            {
                Key = StringEncryption.FromSecureString(StringEncryption.DecryptString(Key, DataProtectionScope.LocalMachine));
            }

            // If the key was null and registry kept it intact, set it here so our instance is accurate when we try to register it in any no-registry usage.
            if (!string.IsNullOrEmpty(_temporaryKey))
            {
                Key = _temporaryKey;
            }

            if (_temporaryGuid != Guid.Empty)
            {
                Guid = _temporaryGuid;
            }

        }

        protected override void BeforeSave()
        {
            base.BeforeSave();

            // Both values are stashed first, so AfterSave can restore them whichever branch below
            // runs.
            _temporaryKey = Key;
            _temporaryGuid = _internalGuid;

            // In registry mode the pair goes to the registry and is blanked, so the file is saved
            // without Key or GUID.
            if (_usingRegistry)
            {
                WriteRegistryValues();
                Key = null;
                _internalGuid = Guid.Empty;
            }

            // Outside registry mode, a key up to the threshold is encrypted so the file never
            // holds it in plain form.
            if (!string.IsNullOrWhiteSpace(Key) && Key.Length <= UNENCRYPTED_KEY_LENGTH)
            {
                Key = StringEncryption.EncryptString(Key);
            }

        }

        public void RegisterListener()
        {
            // The flag guards against registering the listener twice under the same "agent_config"
            // name.
            if (IsListenerRegistered)
            {
                return;
            }

            ApiTypeManager.Default.RegisterConfigurationListener("agent_config", new Action<object>(ConfigurationListener));

            IsListenerRegistered = true;
        }

        public void UnregisterListener()
        {
            if (IsListenerRegistered == false)
            {
                return;
            }

            ApiTypeManager.Default.UnregisterConfigurationListener("agent_config");

            IsListenerRegistered = false;
        }

        protected override void OnStoreFileChanged()
        {
            base.OnStoreFileChanged();
            
            // Reloads from the same directory and file name without registering a listener; the
            // Instance setter then moves the registration and Key over from the current instance.
            Instance = Load(Path.GetDirectoryName(StorePath), Path.GetFileName(StorePath), register: false);
        }
    }
}
