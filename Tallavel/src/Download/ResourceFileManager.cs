/*
 * Keeps a persisted singleton registry of resource files, each found by a case-insensitive cache
 * key and fetched from a URL or an embedded assembly resource into a directory under the common
 * application data path. Callers go through GetResourceFileByUrl or AddManagedEmbeddedResource,
 * which reuse a registered entry with the same cache key or else create, register and wire up a
 * new ResourceFile. The manager's private handlers re-raise each file's events as manager-level
 * events and save the list after a successful download or a removal. One static lock guards the
 * list; a separate per-instance lock guards the TTL timer. The XML form writes only persistable
 * entries and wires the handlers again on read, and a daily timer, started once any file has a
 * validation TTL, rechecks every registered file.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Timers;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NLog;
using Tallavel.Events;
using Tallavel.Types;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.XML;

#endregion

// ReSharper disable once CheckNamespace

namespace Tallavel.Download
{
    // ReSharper disable once ClassNeverInstantiated.Global
    [XmlRoot("resourceFileManager")]
    public class ResourceFileManager : SingletonBase, IXmlSerializable
    {
        #region Constructors

        /// <summary>
        /// Protected, so other code reaches the manager through Instance or LoadOrCreate; the base
        /// receives no config info and the default data file name.
        /// </summary>
        protected ResourceFileManager()
            : base(null, DEFAULT_FILE_NAME)
        {
        }

        public ResourceFileManager(ResourceFileManager clone)
            : base(clone)
        {
        }

        /// <summary>
        /// Same as the parameterless constructor but with explicit config info, as LoadOrCreate
        /// supplies.
        /// </summary>
        protected ResourceFileManager(SingletonConfigInfo configInfo)
            : base(configInfo, DEFAULT_FILE_NAME)
        {
        }

        #endregion

        #region Member Variables

        #region Private

        /// <summary>
        /// Data file name handed to the base class by both protected constructors; Save and the XML
        /// read and write methods work on the manager's state.
        /// </summary>
        private const string DEFAULT_FILE_NAME = "ResourceFiles.dat";
        /// <summary>
        /// Appended last in GetDefaultParentDirectory, so the default directory is this subfolder
        /// of the common app data path.
        /// </summary>
        private const string RESOURCES_SUBFOLDER = "resources";

        /// <summary>
        /// One day; with AutoReset set in StartTtlTimer, registered files are rechecked once per
        /// day for as long as the timer lives.
        /// </summary>
        private static readonly TimeSpan _ttlTimerInterval = TimeSpan.FromDays(1);

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set lazily by Instance; LoadOrCreate returns the base's singleton without touching this
        /// field.
        /// </summary>
        private static ResourceFileManager _instance;

        /// <summary>
        /// Per-instance lock that serialises creating and disposing _ttlTimer, unlike the static
        /// locks below.
        /// </summary>
        private readonly object _ttlTimerSyncLock = new object();

        /// <summary>
        /// Static lock guarding _resourceFiles; because it is static, every instance and clone
        /// shares it.
        /// </summary>
        private static readonly object _resourceFilesSyncLock = new object();

        private static readonly object _instanceSyncLock = new object();

        #endregion

        #region Public

        protected internal const bool DEFAULT_AUTO_START_DOWNLOAD = true;

        protected internal const bool DEFAULT_ASYNC = false;

        protected internal const bool DEFAULT_USE_TARGET_FILE_NAME = false;

        protected internal const bool DEFAULT_USE_TARGET_FILE_EXTENSION = false;

        /// <summary>
        /// Passed on to ResourceFile.GetUrlCacheKey, so by default the query string is allowed to
        /// take part in a URL's cache key.
        /// </summary>
        protected internal const bool DEFAULT_ALLOW_QUERY_STRING_CACHE_KEY = true;

        #endregion

        /// <summary>
        /// Registry of managed files, guarded by _resourceFilesSyncLock; CopyFrom replaces it
        /// wholesale and ReadXmlItem recreates it if null.
        /// </summary>
        private List<ResourceFile> _resourceFiles = new List<ResourceFile>();

        /// <summary>
        /// True only while RemoveResourceFiles runs, so each Removed callback skips its own Save
        /// and a single Save runs at the end.
        /// </summary>
        private bool _isRemovingResourceFiles;

        /// <summary>
        /// Null until a file with a validation TTL is requested, and null again after StopTtlTimer.
        /// </summary>
        private SpiceTimer _ttlTimer;

        #endregion

        #region Statics

        /// <summary>
        /// Double-checked locking: the unlocked read is the fast path, and the second check inside
        /// the lock ensures that two threads racing on first access still store one instance.
        /// </summary>
        public static ResourceFileManager Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (_instanceSyncLock)
                {
                    if (_instance == null)
                    {
                        _instance = GetSingletonInstance<ResourceFileManager>();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// An existing singleton wins, and configInfo is then ignored; only a newly loaded or
        /// created instance is passed to InitializeSingleton.
        /// </summary>
        public static ResourceFileManager LoadOrCreate(SingletonConfigInfo configInfo)
        {
            var instance = GetSingletonInstance<ResourceFileManager>();

            if (instance != null)
            {
                return instance;
            }

            instance = LoadOrCreate<ResourceFileManager>(configInfo);

            if (instance != null)
            {
                InitializeResourceFileManager(instance);
            }

            return instance;
        }

        private static void InitializeResourceFileManager(ResourceFileManager manager)
        {
            InitializeSingleton(manager);
        }

        /// <summary>
        /// Format "N" yields 32 hex digits with no hyphens or braces, which the callers use as a
        /// file name when none is given.
        /// </summary>
        internal static string CreateGuidString()
        {
            return Guid.NewGuid().ToString("N");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while other threads add or
        /// remove entries, and changes to the array do not affect the registry.
        /// </summary>
        [XmlArray("resourceFiles")]
        [XmlArrayItem("resourceFile")]
        public ResourceFile[] ResourceFiles
        {
            get
            {
                lock (_resourceFilesSyncLock)
                {
                    return _resourceFiles.ToArray();
                }
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool HasResourceFiles
        {
            get { return _resourceFiles.Count > 0; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Run by the TTL timer; it iterates a snapshot, so a file removed during the check cannot
        /// break the loop, and it passes true where GetResourceFileByUrlInternal passes
        /// autoStartDownload.
        /// </summary>
        internal void CheckLocalResourceFiles()
        {
            _logger.Info("Checking");

            if (!HasResourceFiles)
            {
                return;
            }

            // ReSharper disable once JoinDeclarationAndInitializer
            // ReSharper disable once PossibleNullReferenceException
            foreach (var resourceFile in ResourceFiles)
            {
                resourceFile.CheckLocalResourceAsync(true);
            }
        }

        /// <summary>
        /// Public entry point; it forwards everything with no AsyncResult, so the result is only
        /// returned to the caller.
        /// </summary>
        public ResourceFile GetResourceFileByUrl(Uri resourceUrl, string resourceTargetDirectory = null, bool useResourceTargetFileName = DEFAULT_USE_TARGET_FILE_NAME, bool useResourceTargetFileExtension = DEFAULT_USE_TARGET_FILE_EXTENSION, bool allowQueryStringCacheKey = DEFAULT_ALLOW_QUERY_STRING_CACHE_KEY, bool autoStartDownload = DEFAULT_AUTO_START_DOWNLOAD, bool async = DEFAULT_ASYNC, EventHandler startHandler = null, OperationCompleteEventHandler validateHandler = null, OperationCompleteEventHandler successHandler = null, OperationCompleteEventHandler failedHandler = null, OperationCompleteEventHandler completeHandler = null, OperationCompleteEventHandler readyHandler = null, OperationCompleteEventHandler errorHandler = null)
        {
            return GetResourceFileByUrlInternal(resourceUrl, resourceTargetDirectory, useResourceTargetFileName, useResourceTargetFileExtension, allowQueryStringCacheKey, autoStartDownload, async, null, startHandler, validateHandler, successHandler, failedHandler, completeHandler, readyHandler, errorHandler);
        }

        /// <summary>
        /// Resolves the target directory and file name, creates the directory, then either reuses
        /// the entry whose cache key matches the URL or registers a new one. Exceptions propagate,
        /// but the finally block still completes asyncResult, with null if the failure came before
        /// an entry was found or created.
        /// </summary>
        private ResourceFile GetResourceFileByUrlInternal(Uri resourceUrl, string resourceTargetDirectory, bool useResourceTargetFileName, bool useResourceTargetFileExtension, bool allowQueryStringCacheKey, bool autoStartDownload, bool async, AsyncResult<ResourceFile> asyncResult, EventHandler startHandler, OperationCompleteEventHandler validateHandler, OperationCompleteEventHandler successHandler, OperationCompleteEventHandler failedHandler, OperationCompleteEventHandler completeHandler, OperationCompleteEventHandler readyHandler, OperationCompleteEventHandler errorHandler)
        {
            ResourceFile result = null;

            try
            {
                _logger.Info("ResourceFileManager.GetResourceFileByUrlInternal resourceUrl = {0}; resourceTargetDirectory = {1}; useResourceTargetFileName = {2}; useResourceTargetFileExtension = {3}; allowQueryStringCacheKey = {4}; autoStartDownload = {5}; async = {6}", resourceUrl, resourceTargetDirectory, useResourceTargetFileName, useResourceTargetFileExtension, allowQueryStringCacheKey, autoStartDownload, async);

                // Empty means FileParentDirectory itself; a relative value such as "images"
                // becomes Path.Combine(FileParentDirectory, "images"); an absolute path is kept as
                // given.
                if (string.IsNullOrEmpty(resourceTargetDirectory))
                {
                    resourceTargetDirectory = FileParentDirectory;
                }
                else if (!IoUtility.PathIsAbsolute(resourceTargetDirectory))
                {
                    resourceTargetDirectory = Path.Combine(FileParentDirectory, resourceTargetDirectory);
                }

                string resourceTargetFileName = null;

                // For a URL path such as "/a/logo.png" the name is "logo.png"; a path ending in
                // "/" gives an empty name, which falls through to the GUID branch.
                if (useResourceTargetFileName)
                {
                    // GetFileName can throw on a URL with characters not valid in a path; the
                    // error is reported and the code falls back to a GUID name. Only the URL's
                    // path is used, so a query string never becomes part of the name.
                    try
                    {
                        resourceTargetFileName = Path.GetFileName(resourceUrl.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "An error occurred.");
                    }
                }

                // Fallback name is a GUID plus the URL path's extension, for example "/a/logo.png"
                // gives the 32 hex digits followed by ".png", and a path with no extension gives
                // the bare GUID.
                if (string.IsNullOrEmpty(resourceTargetFileName))
                {
                    resourceTargetFileName = CreateGuidString();

                    try
                    {
                        var ext = Path.GetExtension(resourceUrl.LocalPath);

                        if (!string.IsNullOrEmpty(ext))
                        {
                            resourceTargetFileName += ext;
                        }
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "An error occurred.");
                    }
                }

                // The directory exists before a new ResourceFile is built or an existing one is
                // rechecked.
                IoUtility.DirectoryCreate(resourceTargetDirectory, false);

                // The lookup depends only on the URL and the query-string flag, so for a URL
                // already registered, the directory and file name worked out above are not applied
                // to the entry.
                result = GetResourceFileByUrlInternal(resourceUrl, allowQueryStringCacheKey);

                if (result == null)
                {
                    // The manager's DownloadStart, Ready and Error handlers are always included
                    // next to the caller's; Validate, Success, Failed and Complete get only the
                    // caller's, because ResourceFile_DownloadStart attaches the manager's handlers
                    // when a download begins. autoStartDownload and async go to the constructor
                    // here, and no check runs below for a new entry.
                    result = new ResourceFile(resourceUrl, resourceTargetFileName, resourceTargetDirectory, useResourceTargetFileExtension, allowQueryStringCacheKey, autoStartDownload, async, startHandler != null ? new[] { startHandler, ResourceFile_DownloadStart } : new EventHandler[] { ResourceFile_DownloadStart }, validateHandler != null ? new[] { validateHandler } : null, successHandler != null ? new[] { successHandler } : null, failedHandler != null ? new[] { failedHandler } : null, completeHandler != null ? new[] { completeHandler } : null, readyHandler != null ? new[] { readyHandler, ResourceFile_Ready } : new OperationCompleteEventHandler[] { ResourceFile_Ready }, errorHandler != null ? new[] { errorHandler, ResourceFile_Error } : new OperationCompleteEventHandler[] { ResourceFile_Error });

                    // Adding and subscribing to Removed under one lock means no other thread sees
                    // the entry in the list before its removal is tracked.
                    lock (_resourceFilesSyncLock)
                    {
                        _resourceFiles.Add(result);
                        result.Removed += ResourceFile_Removed;
                    }
                }
                else
                {
                    // Removing before adding means a caller that passes the same handler on
                    // repeated calls stays subscribed once and is not invoked several times per
                    // event.
                    if (startHandler != null)
                    {
                        result.DownloadStart -= startHandler;
                        result.DownloadStart += startHandler;
                    }

                    if (validateHandler != null)
                    {
                        result.DownloadValidate -= validateHandler;
                        result.DownloadValidate += validateHandler;
                    }

                    if (successHandler != null)
                    {
                        result.DownloadSuccess -= successHandler;
                        result.DownloadSuccess += successHandler;
                    }

                    if (failedHandler != null)
                    {
                        result.DownloadFailed -= failedHandler;
                        result.DownloadFailed += failedHandler;
                    }

                    if (completeHandler != null)
                    {
                        result.DownloadComplete -= completeHandler;
                        result.DownloadComplete += completeHandler;
                    }

                    if (readyHandler != null)
                    {
                        result.Ready -= readyHandler;
                        result.Ready += readyHandler;
                    }

                    if (errorHandler != null)
                    {
                        result.Error -= errorHandler;
                        result.Error += errorHandler;
                    }

                    // Only a reused entry is rechecked here, on the caller's thread or
                    // asynchronously, with the requested autoStartDownload.
                    if (async)
                    {
                        result.CheckLocalResourceAsync(autoStartDownload);
                    }
                    else
                    {
                        result.CheckLocalResource(autoStartDownload);
                    }
                }

                // StartTtlTimer returns at once when the timer already runs, so calling it for
                // each TTL file is harmless.
                if (result != null && result.HasValidationTtl)
                {
                    StartTtlTimer();
                }
            }
            finally
            {
                if (asyncResult != null)
                {
                    asyncResult.Complete(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the same cache key a ResourceFile computes for the URL and searches the registry
        /// with it.
        /// </summary>
        private ResourceFile GetResourceFileByUrlInternal(Uri url, bool allowQueryStringCacheKey = DEFAULT_ALLOW_QUERY_STRING_CACHE_KEY)
        {
            var cacheKey = ResourceFile.GetUrlCacheKey(url, allowQueryStringCacheKey);

            return GetResourceFileByCacheKeyInternal(cacheKey);
        }

        /// <summary>
        /// Matches ignore case, so keys differing only in letter case find the same entry; Find
        /// returns the first match, or null when none matches.
        /// </summary>
        private ResourceFile GetResourceFileByCacheKeyInternal(string cacheKey)
        {
            lock (_resourceFilesSyncLock)
            {
                return _resourceFiles.Find(item => string.Compare(item.CacheKey, cacheKey, true) == 0);
            }
        }

        /// <summary>
        /// Each On method wraps the file in event args and raises the matching manager event; the
        /// null-conditional call makes having no subscribers a no-op.
        /// </summary>
        private void OnResourceFileDownloadStart(ResourceFile resourceFile)
        {
            ResourceFileDownloadStart?.Invoke(this, new GenericEventArgs<ResourceFile>(resourceFile));
        }

        private void OnResourceFileDownloadValidate(ResourceFile resourceFile)
        {
            ResourceFileDownloadValidate?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile));
        }

        private void OnResourceFileDownloadSuccess(ResourceFile resourceFile)
        {
            ResourceFileDownloadSuccess?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile));
        }

        /// <summary>
        /// The exception and cancel flag come straight from the file's own event args, via the
        /// handlers below.
        /// </summary>
        private void OnResourceFileDownloadFailed(ResourceFile resourceFile, Exception ex, bool cancelled)
        {
            ResourceFileDownloadFailed?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile, ex, cancelled));
        }

        private void OnResourceFileDownloadComplete(ResourceFile resourceFile, Exception ex, bool cancelled)
        {
            ResourceFileDownloadComplete?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile, ex, cancelled));
        }

        private void OnResourceFileReady(ResourceFile resourceFile)
        {
            ResourceFileReady?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile));
        }

        private void OnResourceFileError(ResourceFile resourceFile, Exception ex, bool cancelled)
        {
            ResourceFileError?.Invoke(this, new OperationCompleteEventArgs<ResourceFile>(resourceFile, ex, cancelled));
        }

        private void OnResourceFileRemoved(ResourceFile resourceFile)
        {
            ResourceFileRemoved?.Invoke(this, new GenericEventArgs<ResourceFile>(resourceFile));
        }

        /// <summary>
        /// This handler detaches itself and attaches the per-download handlers, so each download
        /// cycle forwards Start exactly once; ResourceFile_DownloadComplete attaches it again for
        /// the next download.
        /// </summary>
        private void ResourceFile_DownloadStart(object sender, EventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.DownloadStart -= ResourceFile_DownloadStart;
            resourceFile.DownloadValidate += ResourceFile_DownloadValidate;
            resourceFile.DownloadSuccess += ResourceFile_DownloadSuccess;
            resourceFile.DownloadFailed += ResourceFile_DownloadFailed;
            resourceFile.DownloadComplete += ResourceFile_DownloadComplete;

            OnResourceFileDownloadStart(resourceFile);
        }

        /// <summary>
        /// Detaches itself, so validation is re-raised at most once per download cycle.
        /// </summary>
        private void ResourceFile_DownloadValidate(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.DownloadValidate -= ResourceFile_DownloadValidate;

            OnResourceFileDownloadValidate(resourceFile);
        }

        /// <summary>
        /// Success and Failed exclude each other within a cycle, so both are detached; the list is
        /// saved before subscribers hear of the success.
        /// </summary>
        private void ResourceFile_DownloadSuccess(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.DownloadSuccess -= ResourceFile_DownloadSuccess;
            resourceFile.DownloadFailed -= ResourceFile_DownloadFailed;

            lock (_resourceFilesSyncLock)
            {
            }

            Save();

            OnResourceFileDownloadSuccess(resourceFile);
        }

        /// <summary>
        /// Unlike success, nothing is saved here; Complete stays attached so the cycle still ends
        /// in ResourceFile_DownloadComplete.
        /// </summary>
        private void ResourceFile_DownloadFailed(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.DownloadSuccess -= ResourceFile_DownloadSuccess;
            resourceFile.DownloadFailed -= ResourceFile_DownloadFailed;
            resourceFile.DownloadValidate -= ResourceFile_DownloadValidate;

            lock (_resourceFilesSyncLock)
            {
            }

            OnResourceFileDownloadFailed(resourceFile, e.Exception, e.Cancel);
        }

        /// <summary>
        /// Removing handlers that were already detached is a no-op for events, so this safely
        /// clears whatever is left; removing and re-adding DownloadStart leaves exactly one
        /// subscription ready for the next download.
        /// </summary>
        private void ResourceFile_DownloadComplete(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.DownloadSuccess -= ResourceFile_DownloadSuccess;
            resourceFile.DownloadFailed -= ResourceFile_DownloadFailed;
            resourceFile.DownloadComplete -= ResourceFile_DownloadComplete;
            resourceFile.DownloadValidate -= ResourceFile_DownloadValidate;
            resourceFile.DownloadStart -= ResourceFile_DownloadStart;
            resourceFile.DownloadStart += ResourceFile_DownloadStart;

            lock (_resourceFilesSyncLock)
            {
            }

            OnResourceFileDownloadComplete(resourceFile, e.Exception, e.Cancel);
        }

        /// <summary>
        /// Ready and Error are one-shot and exclusive: after either, the manager relays neither
        /// again for this file. AddManagedResourceObject also calls this directly.
        /// </summary>
        private void ResourceFile_Ready(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.Ready -= ResourceFile_Ready;
            resourceFile.Error -= ResourceFile_Error;

            lock (_resourceFilesSyncLock)
            {
            }

            OnResourceFileReady(resourceFile);
        }

        /// <summary>
        /// Mirror of ResourceFile_Ready for the failure case: both handlers are detached before the
        /// error is re-raised.
        /// </summary>
        private void ResourceFile_Error(object sender, OperationCompleteEventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.Ready -= ResourceFile_Ready;
            resourceFile.Error -= ResourceFile_Error;

            lock (_resourceFilesSyncLock)
            {
            }

            OnResourceFileError(resourceFile, e.Exception, e.Cancel);
        }

        /// <summary>
        /// Removes the sender from the registry, raises ResourceFileRemoved and saves, except
        /// during a batch in RemoveResourceFiles. C# locks are re-entrant, so if Removed is raised
        /// on the thread already holding the lock in RemoveResourceFiles, the nested lock here does
        /// not deadlock.
        /// </summary>
        private void ResourceFile_Removed(object sender, EventArgs e)
        {
            var resourceFile = (ResourceFile)sender;

            resourceFile.Removed -= ResourceFile_Removed;

            // The unlocked checks are a quick exit; the same conditions are tested again inside
            // the lock, where the list cannot change underneath.
            if (_resourceFiles == null)
            {
                return;
            }

            if (_resourceFiles.Count == 0)
            {
                return;
            }

            lock (_resourceFilesSyncLock)
            {
                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (_resourceFiles == null)
                {
                    return;
                }

                if (_resourceFiles.Count == 0)
                {
                    return;
                }

                _resourceFiles.Remove(resourceFile);
            }

            OnResourceFileRemoved(resourceFile);

            lock (_resourceFilesSyncLock)
            {
            }

            // During a batch removal the flag is set, and RemoveResourceFiles saves once in its
            // finally block.
            if (!_isRemovingResourceFiles)
            {
                Save();
            }
        }

        /// <summary>
        /// The cache key is the assembly's FullName followed directly by the resource name, with no
        /// separator, so the same resource asked for twice maps to one entry. A missing file name
        /// becomes a bare GUID, with no extension added, unlike the URL path.
        /// </summary>
        public ResourceFile AddManagedEmbeddedResource(string embeddedResourceName, Assembly embeddedResourceAssembly, string resourceTargetFileName = null, string resourceTargetDirectory = null, bool useResourceTargetFileExtension = DEFAULT_USE_TARGET_FILE_EXTENSION)
        {
            _logger.Info("embeddedResourceName = {0}; embeddedResourceAssembly = {1}; resourceTargetFileName = {2}; resourceTargetDirectory = {3}; useResourceTargetFileExtension = {4}", embeddedResourceName, embeddedResourceAssembly.FullName, resourceTargetFileName, resourceTargetDirectory, useResourceTargetFileExtension);

            var resourceCacheKey = embeddedResourceAssembly.FullName + embeddedResourceName;

            if (string.IsNullOrEmpty(resourceTargetFileName))
            {
                resourceTargetFileName = CreateGuidString();
            }

            if (string.IsNullOrEmpty(resourceTargetDirectory))
            {
                resourceTargetDirectory = FileParentDirectory;
            }
            else if (!IoUtility.PathIsAbsolute(resourceTargetDirectory))
            {
                resourceTargetDirectory = Path.Combine(FileParentDirectory, resourceTargetDirectory);
            }

            var resourceTargetFilePath = Path.Combine(resourceTargetDirectory, resourceTargetFileName);

            object resourceObject;

            // GetManifestResourceStream returns null for an unknown resource name; a null result
            // from the read is turned into FileNotFoundException below.
            using (var stream = embeddedResourceAssembly.GetManifestResourceStream(embeddedResourceName))
            {
                resourceObject = IoUtility.StreamReadBytes(stream);
            }

            if (resourceObject == null)
            {
                throw new FileNotFoundException(string.Format("Failed to read from embedded resourceFile '{0}'", embeddedResourceName));
            }

            return AddManagedResourceObject(resourceObject, new Uri("file://" + resourceTargetFilePath), resourceTargetFileName, resourceTargetDirectory, resourceCacheKey, useResourceTargetFileExtension);
        }

        /// <summary>
        /// Returns null, without raising anything, when the object or URL is null. Otherwise it
        /// finds an entry by the explicit cache key and then by URL, fills in a missing object, or
        /// registers a new entry. Because the finally block runs for every later return, each
        /// non-null result raises Ready again, including a reused entry that already had its
        /// object.
        /// </summary>
        private ResourceFile AddManagedResourceObject(object resourceObject, Uri resourceUrl, string resourceTargetFileName, string resourceTargetDirectory = null, string resourceCacheKey = null, bool useResourceTargetFileExtension = DEFAULT_USE_TARGET_FILE_EXTENSION, bool allowQueryStringCacheKey = DEFAULT_ALLOW_QUERY_STRING_CACHE_KEY)
        {
            if (resourceObject == null)
            {
                return null;
            }

            if (resourceUrl == null)
            {
                return null;
            }

            ResourceFile result = null;

            try
            {
                bool wasReady = false;

                if (!string.IsNullOrEmpty(resourceCacheKey))
                {
                    result = GetResourceFileByCacheKeyInternal(resourceCacheKey);
                }

                if (result == null)
                {
                    result = GetResourceFileByUrlInternal(resourceUrl, allowQueryStringCacheKey);
                }

                if (result != null)
                {
                    if (result.HasResourceObject)
                    {
                        return result;
                    }

                    // Checking again under the file's own downloader lock lets only one of several
                    // concurrent callers set the object; wasReady is true only for the caller that
                    // set it and saw HasResourceObject become true.
                    lock (result.DownloaderSyncLock)
                    {
                        if (!result.HasResourceObject)
                        {
                            result.ResourceObject = resourceObject;
                            wasReady = result.HasResourceObject;
                        }
                    }

                    // The object is written to disk only by the caller that supplied it, and only
                    // when the target file is missing.
                    if (wasReady && !result.ResourceTargetFileExists)
                    {
                        result.SaveResourceObject();
                    }

                    return result;
                }

                // Same directory resolution as in GetResourceFileByUrlInternal, applied only when
                // a new entry is created.
                if (string.IsNullOrEmpty(resourceTargetDirectory))
                {
                    resourceTargetDirectory = FileParentDirectory;
                }
                else if (!IoUtility.PathIsAbsolute(resourceTargetDirectory))
                {
                    resourceTargetDirectory = Path.Combine(FileParentDirectory, resourceTargetDirectory);
                }

                if (string.IsNullOrEmpty(resourceTargetFileName))
                {
                    resourceTargetFileName = CreateGuidString();
                }

                result = new ResourceFile(resourceUrl, resourceObject, resourceTargetFileName, resourceTargetDirectory, resourceCacheKey, useResourceTargetFileExtension, allowQueryStringCacheKey);

                lock (_resourceFilesSyncLock)
                {
                    _resourceFiles.Add(result);
                    result.Removed += ResourceFile_Removed;
                }
            }
            finally
            {
                if (result != null)
                {
                    result.RaiseResourceReady();
                    // Calls the manager's Ready handler directly, so ResourceFileReady is raised
                    // and the file's Ready and Error subscriptions to the manager are dropped (a
                    // no-op if absent).
                    ResourceFile_Ready(result, new OperationCompleteEventArgs(true));
                }
            }

            return result;
        }

        /// <summary>
        /// Null or empty input returns without saving. Otherwise the lock is held across all
        /// removals, and the finally block clears the flag and saves once, even if one removal
        /// throws part-way.
        /// </summary>
        public void RemoveResourceFiles(params ResourceFile[] resourceFiles)
        {
            if (resourceFiles == null)
            {
                return;
            }

            if (resourceFiles.Length == 0)
            {
                return;
            }

            lock (_resourceFilesSyncLock)
            {
                _isRemovingResourceFiles = true;

                try
                {
                    foreach (var resourceFile in resourceFiles)
                    {
                        resourceFile.RemoveResourceFile();
                    }
                }
                finally
                {
                    _isRemovingResourceFiles = false;
                    Save();
                }
            }
        }

        /// <summary>
        /// Empties the list without raising Removed or saving; callers remove or dispose the files
        /// first.
        /// </summary>
        private void ClearResourceFiles()
        {
            _logger.Info("Clearing");

            lock (_resourceFilesSyncLock)
            {
                _resourceFiles.Clear();
            }
        }

        /// <summary>
        /// Double-checked like Instance, so concurrent callers create a single timer; AutoReset
        /// keeps it firing every interval until StopTtlTimer.
        /// </summary>
        private void StartTtlTimer()
        {
            if (_ttlTimer != null)
            {
                return;
            }

            lock (_ttlTimerSyncLock)
            {
                if (_ttlTimer != null)
                {
                    return;
                }

                _logger.Info("ResourceFileManager.StartTtlTimer");

                _ttlTimer = new SpiceTimer
                {
                    AutoReset = true,
                    DisableTimerOnError = false,
                    Interval = _ttlTimerInterval
                };

                _ttlTimer.Elapsed += TtlTimer_Elapsed;
                _ttlTimer.Start();
            }
        }

        /// <summary>
        /// Disposes, unsubscribes and clears the field, so a later StartTtlTimer builds a fresh
        /// timer.
        /// </summary>
        private void StopTtlTimer()
        {
            if (_ttlTimer == null)
            {
                return;
            }

            lock (_ttlTimerSyncLock)
            {
                if (_ttlTimer == null)
                {
                    return;
                }

                _logger.Info("Stopping");

                _ttlTimer.Dispose();
                _ttlTimer.Elapsed -= TtlTimer_Elapsed;
                _ttlTimer = null;
            }
        }

        private void TtlTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckLocalResourceFiles();
        }

        /// <summary>
        /// For example, if the app-data path with config info appended is "X", the default
        /// directory is Path.Combine("X", "resources").
        /// </summary>
        protected override string GetDefaultParentDirectory()
        {
            return Path.Combine(ConfigInfo.AppendPathInfo(CommonAppDataPath), RESOURCES_SUBFOLDER);
        }

        #endregion

        #region Events

        public event GenericEventHandler<ResourceFile> ResourceFileDownloadStart;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileDownloadValidate;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileDownloadSuccess;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileDownloadFailed;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileDownloadComplete;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileReady;

        public event OperationCompleteEventHandler<ResourceFile> ResourceFileError;

        public event GenericEventHandler<ResourceFile> ResourceFileRemoved;

        #endregion

        #region SpiceObject Overrides

        /// <summary>
        /// Deep-copies the registry by cloning each file; if the source has no list, the current
        /// list is kept.
        /// </summary>
        public override void CopyFrom(ICloneable o, CloneParameters parameters)
        {
            base.CopyFrom(o, parameters);

            var typedClone = o as ResourceFileManager;

            if (typedClone?._resourceFiles != null)
            {
                _resourceFiles = typedClone._resourceFiles.ConvertAll(item => (ResourceFile)item.Clone(null));
            }
        }

        /// <summary>
        /// Removal goes through RemoveResourceFiles so the change is saved once, before the list is
        /// cleared and the base deletes its own state.
        /// </summary>
        public override void Delete()
        {
            if (HasResourceFiles)
            {
                RemoveResourceFiles(ResourceFiles);
                ClearResourceFiles();
            }

            base.Delete();
        }

        /// <summary>
        /// The timer is stopped first so no daily check runs against files being disposed; each
        /// disposal error is reported and skipped so the remaining files are still disposed.
        /// </summary>
        protected override void OnDisposing()
        {
            StopTtlTimer();

            if (HasResourceFiles)
            {
                // ReSharper disable once JoinDeclarationAndInitializer
                // ReSharper disable once AssignNullToNotNullAttribute
                foreach (var resourceFile in ResourceFiles)
                {
                    try
                    {
                        resourceFile.Dispose();
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "An error occurred.");
                    }
                }

                ClearResourceFiles();
            }

            base.OnDisposing();
        }

        #endregion

        #region IXmlSerializable methods

        /// <summary>
        /// Entries arrive one resourceFile element at a time; the wrapper elements only advance the
        /// reader into their children, and unknown elements go to the base.
        /// </summary>
        protected override void ReadXmlItem(SpiceXmlReader reader)
        {
            var localName = reader.LocalName;

            switch (localName)
            {
                case "resourceFile":
                    // Each read entry is registered with its Removed and DownloadStart handlers,
                    // the same as files added at run time, so its later downloads are saved.
                    var resourceFile = reader.ReadElementAsObject<ResourceFile>();

                    if (resourceFile != null)
                    {
                        lock (_resourceFilesSyncLock)
                        {
                            if (_resourceFiles == null)
                            {
                                _resourceFiles = new List<ResourceFile>();
                            }

                            _resourceFiles.Add(resourceFile);
                            resourceFile.Removed += ResourceFile_Removed;
                            resourceFile.DownloadStart += ResourceFile_DownloadStart;
                        }
                    }

                    break;

                // Falls through, so both wrapper elements are handled by stepping to the next node
                // and returning.
                case "resourceFiles":

                case "resourceFileManager":
                    reader.ReadNextNode();
                    return;

                default:
                    base.ReadXmlItem(reader);
                    break;
            }
        }

        /// <summary>
        /// Base elements are written first; nothing is written for an empty list. The finally block
        /// closes the wrapper even if writing an entry throws, and only persistable entries are
        /// written.
        /// </summary>
        protected override void WriteXmlElements(SpiceXmlWriter writer)
        {
            base.WriteXmlElements(writer);

            lock (_resourceFilesSyncLock)
            {
                if (!HasResourceFiles)
                {
                    return;
                }

                writer.WriteStartElement("resourceFiles");

                try
                {
                    // ReSharper disable once PossibleNullReferenceException
                    foreach (var resourceFile in _resourceFiles)
                    {
                        if (resourceFile.IsPersistable)
                        {
                            writer.WriteObject("resourceFile", resourceFile);
                        }
                    }
                }
                finally
                {
                    writer.WriteEndElement();
                }
            }
        }

        #endregion
    }
}
