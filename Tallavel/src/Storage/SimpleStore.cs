using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Storage
{
    /// <summary>
    /// A store kept as one JSON file: the public properties of the derived store plus named sections
    /// of settings (Get/Set). The singleton instance of a store watches its file and raises
    /// OnStoreFileChanged when someone else rewrites it.
    /// </summary>
    public class SimpleStore
    {
        #region Private Fields
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static readonly JsonSerializerSettings _loadSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        private bool _isSingletonInstance;
        private FileSystemWatcher _watcher;

        // The file's text as this store last read or wrote it; anything else in the file is someone else's rewrite.
        private string _knownContent;
        #endregion

        #region Properties
        [JsonIgnore]
        public string StorePath { get; private set; }

        /// <summary>
        /// The name of the store's own section.
        /// </summary>
        [JsonIgnore]
        public string Key { get; set; }

        [JsonIgnore]
        public object StoreMutex { get; } = new object();

        [JsonIgnore]
        public bool IsListenerRegistered { get; set; }

        [JsonIgnore]
        public bool IsSingletonInstance
        {
            get => _isSingletonInstance;
            set
            {
                _isSingletonInstance = value;
                if (value)
                {
                    StartWatching();
                }
                else
                {
                    StopWatching();
                }
            }
        }

        public Dictionary<string, Dictionary<string, object>> Sections { get; set; }
        #endregion

        public SimpleStore(string path)
        {
            StorePath = path;
            Sections = new Dictionary<string, Dictionary<string, object>>();
        }

        #region Load, Save, Delete
        public static object Load(string basePath, string path, Type type)
        {
            return Load(Path.Combine(basePath, path), type);
        }

        /// <summary>
        /// Reads the file into a new store of the given type; a missing file gives a fresh store,
        /// which is written there at once.
        /// </summary>
        public static object Load(string fullPath, Type type)
        {
            fullPath = Path.GetFullPath(fullPath);
            var store = (SimpleStore)Activator.CreateInstance(type, fullPath);

            try
            {
                if (File.Exists(fullPath))
                {
                    var content = File.ReadAllText(fullPath);
                    JsonConvert.PopulateObject(content, store, _loadSettings);
                    store._knownContent = content;
                }
                else
                {
                    store.Save();
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Could not load the store {0}", fullPath);
            }

            return store;
        }

        public void Save()
        {
            lock (StoreMutex)
            {
                var success = false;
                try
                {
                    BeforeSave();
                    var content = JsonConvert.SerializeObject(this, Formatting.Indented);
                    File.WriteAllText(StorePath, content);
                    _knownContent = content;
                    success = true;
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not save the store {0}", StorePath);
                }
                finally
                {
                    AfterSave(success);
                }
            }
        }

        public virtual void Delete()
        {
            lock (StoreMutex)
            {
                try
                {
                    if (File.Exists(StorePath))
                    {
                        File.Delete(StorePath);
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not delete the store {0}", StorePath);
                }
            }
        }

        protected virtual void BeforeSave()
        {
        }

        protected virtual void AfterSave(bool success)
        {
        }
        #endregion

        #region Sections
        /// <summary>
        /// The live dictionary of a section, created when missing.
        /// </summary>
        public object Get(string key)
        {
            lock (StoreMutex)
            {
                if (!Sections.TryGetValue(key, out var section))
                {
                    section = new Dictionary<string, object>();
                    Sections[key] = section;
                }
                return section;
            }
        }

        public T Get<T>(string key, string subKey, T defaultValue)
        {
            lock (StoreMutex)
            {
                if (Sections.TryGetValue(key, out var section) && section.TryGetValue(subKey, out var value))
                {
                    return Extract(value, defaultValue);
                }
                return defaultValue;
            }
        }

        public void Set(string key, string subKey, object value)
        {
            lock (StoreMutex)
            {
                ((Dictionary<string, object>)Get(key))[subKey] = value;
            }
        }

        /// <summary>
        /// A value read from JSON (a JToken or a plain value) as T, or the default when it is missing or does not convert.
        /// </summary>
        protected static T Extract<T>(dynamic token, T defaultValue)
        {
            object value = token;
            try
            {
                if (value == null || (value is JToken jToken && jToken.Type == JTokenType.Null))
                {
                    return defaultValue;
                }
                if (value is T typed)
                {
                    return typed;
                }
                return JToken.FromObject(value).ToObject<T>();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not read the value {0} as {1}", value, typeof(T).Name);
                return defaultValue;
            }
        }
        #endregion

        #region File watching
        protected virtual void OnStoreFileChanged()
        {
            _logger.Info("The store {0} was changed by someone else", StorePath);
        }

        private void StartWatching()
        {
            if (_watcher != null || string.IsNullOrEmpty(StorePath))
            {
                return;
            }

            try
            {
                var changeTimer = new Timer(_ => CheckStoreFile(), null, Timeout.Infinite, Timeout.Infinite);
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(StorePath), Path.GetFileName(StorePath));
                // Writes come in bursts: look at the file once they have settled.
                FileSystemEventHandler changed = (sender, e) => changeTimer.Change(300, Timeout.Infinite);
                _watcher.Changed += changed;
                _watcher.Created += changed;
                _watcher.Renamed += (sender, e) => changed(sender, e);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Could not watch the store {0}", StorePath);
            }
        }

        private void StopWatching()
        {
            // The timer is left to run out: a change seen now finds the store no longer the singleton.
            _watcher?.Dispose();
            _watcher = null;
        }

        private void CheckStoreFile()
        {
            try
            {
                if (!IsSingletonInstance)
                {
                    return;
                }

                lock (StoreMutex)
                {
                    var content = File.ReadAllText(StorePath);
                    if (content == _knownContent)
                    {
                        return;
                    }
                    // A half-written file does not parse yet; its last write brings another event.
                    JToken.Parse(content);
                    _knownContent = content;
                }

                OnStoreFileChanged();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "The store {0} can't be read yet", StorePath);
            }
        }
        #endregion
    }
}
