using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;

using Tallavel.Types;
using Tallavel.Utilities;
using Tallavel.Events;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.XML;

// ==============================================================================================================================

namespace Tallavel.Download
{
	/// <summary>
	/// Provides basic resource file download logic, downloads using .NET to a local target folder.
	/// </summary>
	[XmlRoot("resourceFile")]
	public class ResourceFile : SerializationBase, IXmlSerializable, IEquatable<ResourceFile>, IComparable, IComparable<ResourceFile>
	{
		// ==================================================================================================================
		#region Properties

		[XmlElement("resourceTargetFileNameOnly")]
		[JsonProperty("resourceTargetFileNameOnly")]
		public string ResourceTargetFileNameOnly
		{
			// The base name without its extension; ResourceTargetFileName joins it with
			// ResourceTargetFileExtension when the extension is in use or the file is compressed.
			get;
			private set;
		}

		/// <summary>
		/// Holds the compressed name (for example "data.json.zip") once ResourceTargetFileExtract
		/// has unpacked the file under a shorter name; StartDownload swaps it back in so the
		/// compressed file is fetched again.
		/// </summary>
		[XmlElement("resourceTargetFileNameOriginal")]
		[JsonProperty("resourceTargetFileNameOriginal")]
		public string ResourceTargetFileNameOriginal
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceTargetFileNameOriginal
		{
			get
			{
				return !string.IsNullOrEmpty(ResourceTargetFileNameOriginal);
			}
		}

		/// <summary>
		/// The unpacked name saved by StartDownload while the compressed name is swapped in;
		/// FileDownloader_Completed restores it when the new download brings no new unpacked file,
		/// and clears it in every case.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		protected string ResourceTargetFileNameRevertOnError
		{
			get;
			set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		protected bool HasResourceTargetFileNameRevertOnError
		{
			get
			{
				return !string.IsNullOrEmpty(ResourceTargetFileNameRevertOnError);
			}
		}

		[XmlElement("resourceTargetDirectory")]
		[JsonProperty("resourceTargetDirectory")]
		public string ResourceTargetDirectory
		{
			get;
			protected internal set;
		}

		/// <summary>
		/// Read lazily: a stored non-empty value wins, then a stored value marked as checked (even
		/// an empty one), then nothing when there is no URL, and only after that is the extension
		/// derived from the URL path.
		/// </summary>
		[XmlElement("resourceTargetFileExtension")]
		[JsonProperty("resourceTargetFileExtension")]
		public string ResourceTargetFileExtension
		{
			get
			{
				if (!string.IsNullOrEmpty(_resourceTargetFileExtension))
				{
					return _resourceTargetFileExtension;
				}
				// The checked flag is set by FileDownloader_ProgressChanged, extraction and XML
				// loading, so an extension they settled on, empty included, is not replaced by one
				// taken from the URL.
				if (_resourceTargetFileExtensionChecked)
				{
					return _resourceTargetFileExtension;
				}
				if (!HasResourceUrl)
				{
					return _resourceTargetFileExtension;
				}
				// The derived value is stored but the checked flag is not set, so an empty result
				// is derived again on every read. For a URL whose LocalPath is "/images/logo.png"
				// this yields ".png".
				try
				{
					// The URL's path alone, so a query string is not taken into the extension.
					_resourceTargetFileExtension = Path.GetExtension(ResourceUrl.LocalPath);
				}
				catch (Exception ex)
				{
					TelemetryApi.Instance.SendException(ex);
					_logger.Error(ex, "An error occurred.");
				}
				return _resourceTargetFileExtension;
			}
			private set
			{
				_resourceTargetFileExtension = value;
			}
		}

		/// <summary>
		/// Reading this can derive and store the extension from the URL, because it goes through
		/// the ResourceTargetFileExtension getter.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceTargetFileExtension
		{
			get
			{
				return !string.IsNullOrEmpty(ResourceTargetFileExtension);
			}
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public string ResourceTargetFileName
		{
			get
			{
				// An override wins over NameOnly plus Extension. It is set from
				// FileDownloader_ProgressChanged, from the extensionless fallback and as null when
				// a rename is reset. A compressed file always keeps its extension, so it never
				// takes the name that ResourceTargetFileExtract unpacks it to.
				if (!string.IsNullOrEmpty(_resourceTargetFileNameOverride))
				{
					return _resourceTargetFileNameOverride;
				}
				// Example: NameOnly "data" with extension ".json" gives "data" when
				// UseResourceTargetFileExtension is false, but "data.json" when it is true; with
				// ".zip" it gives "data.zip" either way.
				if ((UseResourceTargetFileExtension || ResourceTargetFileIsCompressed) && HasResourceTargetFileExtension)
				{
					return ResourceTargetFileNameOnly + ResourceTargetFileExtension;
				}
				return ResourceTargetFileNameOnly;
			}
			private set
			{
				_resourceTargetFileNameOverride = value;
			}
		}

		/// <summary>
		/// Path.Combine returns its second argument unchanged when that argument is rooted, so an
		/// override that holds a full path points straight at that file.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public string ResourceTargetFileFullName
		{
			get
			{
				return Path.Combine(ResourceTargetDirectory, ResourceTargetFileName);
			}
		}

		/// <summary>
		/// The first true result from the disk check is cached. While a download runs this reports
		/// false, even if an older copy is on disk, so callers do not read a file that is being
		/// written.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool ResourceTargetFileExists
		{
			get
			{
				if (!_resourceFileExistsChecked)
				{
					if (!CheckLocalResourceExists())
					{
						// A false result is not cached, so the next read checks the disk again.
						return false;
					}
				}
				_resourceFileExistsChecked = true;
				return !IsDownloadingResource;
			}
		}

		/// <summary>
		/// True if content is already in memory or the target file is present; this does not load
		/// the file into memory.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceObjectOrResourceTargetFile
		{
			get
			{
				if (HasResourceObject)
				{
					return true;
				}
				if (ResourceTargetFileExists)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Defaults to true for instances built empty (for XML loading), while both value
		/// constructors default the parameter to false; WriteXmlElements writes this element only
		/// when it is false.
		/// </summary>
		[XmlElement("useResourceTargetFileExtension")]
		[JsonProperty("useResourceTargetFileExtension")]
		public bool UseResourceTargetFileExtension
		{
			get;
			protected internal set;
		} = true;

		[XmlElement("resourceUrl")]
		[JsonProperty("resourceUrl")]
		public Uri ResourceUrl
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		private bool HasResourceUrl
		{
			get
			{
				return ResourceUrl != null;
			}
		}

		/// <summary>
		/// A file: URI marks a local resource, which is never revalidated and has no effective TTL.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool IsLocalResource
		{
			get
			{
				return HasResourceUrl && ResourceUrl.IsFile;
			}
		}
		
		/// <summary>
		/// When false, GetUrlCacheKey drops the query string, so URLs that differ only in their
		/// query share a cache key.
		/// </summary>
		[XmlElement("allowQueryStringCacheKey")]
		[JsonProperty("allowQueryStringCacheKey")]
		public bool AllowQueryStringCacheKey
		{
			get;
			private set;
		} = true;

		/// <summary>
		/// Built from the URL on first read unless a constructor or XML loading set it; an empty
		/// value is rebuilt on the next read.
		/// </summary>
		[XmlElement("cacheKey")]
		[JsonProperty("cacheKey")]
		public string CacheKey
		{
			get
			{
				if (string.IsNullOrEmpty(_cacheKey))
				{
					_cacheKey = GetUrlCacheKey(ResourceUrl, AllowQueryStringCacheKey);
				}
				return _cacheKey;
			}
			private set
			{
				_cacheKey = value;
			}
		}

		/// <summary>
		/// The server's last-modified time after a successful download, or the UTC time of that
		/// download; StartDownload bases the downloader's cache policy on it when the file exists.
		/// </summary>
		[XmlElement("lastUpdatedDateTimeUtc")]
		[JsonProperty("lastUpdatedDateTimeUtc")]
		public DateTime? LastUpdatedDateTimeUtc
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasLastUpdatedDateTimeUtc
		{
			get
			{
				return !DateTimeUtility.IsNull(LastUpdatedDateTimeUtc);
			}
		}

		/// <summary>
		/// Local time of the last successful download, 304 response or object construction;
		/// DeleteResourceFile clears it so that validation is required again.
		/// </summary>
		[XmlElement("lastValidatedDateTime")]
		[JsonProperty("lastValidatedDateTime")]
		protected DateTime? LastValidatedDateTime
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		protected bool HasLastValidatedDateTime
		{
			get
			{
				return !DateTimeUtility.IsNull(LastValidatedDateTime);
			}
		}

		[XmlElement("validationTtl")]
		[JsonProperty("validationTtl")]
		public TimeSpan ValidationTtl
		{
			get;
			private set;
		} = TimeSpan.FromDays(1);

		/// <summary>
		/// Local resources report no TTL; otherwise a zero TTL turns off revalidation by age.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasValidationTtl
		{
			get
			{
				if (IsLocalResource)
				{
					return false;
				}
				return !TimeSpanUtility.IsNullOrZero(ValidationTtl);
			}
		}

		/// <summary>
		/// Order matters: a local resource never needs validation, a resource never validated
		/// always does, and only after that does the TTL decide.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		protected internal bool IsValidationRequired
		{
			get
			{
				if (IsLocalResource)
				{
					return false;
				}
				if (!HasLastValidatedDateTime)
				{
					return true;
				}
				if (!HasValidationTtl)
				{
					return false;
				}
				// With the default one-day TTL, a resource validated at 09:00 is due again once
				// TimeSpanUtility.IsTimeoutExpired reports that day as passed.
				return TimeSpanUtility.IsTimeoutExpired(LastValidatedDateTime, ValidationTtl);
			}
		}

		/// <summary>
		/// Reading loads the target file's bytes on demand, so after a load the object is a byte
		/// array even if a string, stream or serializable object was stored before.
		/// </summary>
		[XmlIgnore(), JsonIgnore()]
		public object ResourceObject
		{
			get
			{
				LoadLocalResourceIfNeeded();
				return _resourceObject;
			}
			protected internal set
			{
				lock (ResourceObjectSyncLock)
				{
					_resourceObject = value;
				}
			}
		}

		/// <summary>
		/// Looks only at the field, so unlike HasResourceObjectCheckLoad it never reads the disk.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceObject
		{
			get
			{
				return _resourceObject != null;
			}
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceObjectCheckLoad
		{
			get
			{
				return ResourceObject != null;
			}
		}

		/// <summary>
		/// Held while the object is set, measured for its length and saved, so a length check and a
		/// write see the same object.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		protected internal object ResourceObjectSyncLock
		{
			get;
		} = new object();

		/// <summary>
		/// Both the flag and an existing target file are required; with no cached existence result,
		/// each read checks the disk.
		/// </summary>
		private bool _isPersistable = true;
		[XmlIgnore()]
		[JsonIgnore()]
		public bool IsPersistable
		{
			get
			{
				return _isPersistable && (_resourceFileExistsChecked || CheckLocalResourceFileExists());
			}
			set
			{
				_isPersistable = value;
			}
		}

		/// <summary>
		/// Set inside StartDownload's lock and cleared by FileDownloader_Completed and
		/// OnDownloadComplete; while it is true, ResourceTargetFileExists reports false.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool IsDownloadingResource
		{
			get;
			private set;
		}

		/// <summary>
		/// DateTime.MinValue means no download is running; OnDownloadComplete resets it to that.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public DateTime ResourceFileDownloadStartDateTime
		{
			get;
			private set;
		} = DateTime.MinValue;

		/// <summary>
		/// ResourceFileDownloadState moves to Downloading in StartDownload and to DownloadReady or
		/// DownloadFailed in OnDownloadSuccess or OnDownloadFailed; it stays DownloadNotAttempted
		/// until a download is started.
		/// </summary>
		public enum DownloadStates
		{
			DownloadNotAttempted,
			Downloading,
			DownloadReady,
			DownloadFailed
		}

		public DownloadStates ResourceFileDownloadState
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool ResourceFileDownloadAttempted
		{
			get;
			private set;
		}

		/// <summary>
		/// A failure only counts after an attempt, so the backing flag carried over by CopyFrom or
		/// left from earlier state is masked until StartDownload sets
		/// ResourceFileDownloadAttempted.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool ResourceFileDownloadFailed
		{
			get
			{
				return ResourceFileDownloadAttempted && _resourceDownloadFailed;
			}
			private set
			{
				_resourceDownloadFailed = value;
			}
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public Exception ResourceFileDownloadException
		{
			get;
			private set;
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool ResourceFileDownloadCancelled
		{
			get;
			private set;
		}

		/// <summary>
		/// Guards creating, stopping and dropping the downloader, so StartDownload, CancelDownload,
		/// FileDownloader_Completed and OnDisposing never act on a half-replaced instance.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		protected internal object DownloaderSyncLock
		{
			get;
		} = new object();

		/// <summary>
		/// Non-null only from StartDownload until FileDownloader_Completed or OnDisposing sets it
		/// back to null; a non-null value makes StartDownload return at once.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		protected FileDownloader Downloader
		{
			get;
			private set;
		}

		/// <summary>
		/// Compared case-insensitively against _compressedExtensions, so ".ZIP" also counts as
		/// compressed.
		/// </summary>
		[XmlIgnore()]
		[JsonIgnore()]
		public bool ResourceTargetFileIsCompressed
		{
			get
			{
				if (!HasResourceTargetFileExtension)
				{
					return false;
				}
				foreach (string compressedExtension in _compressedExtensions)
				{
					if (string.Compare(compressedExtension, ResourceTargetFileExtension, true) == 0)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns a new array on each read, so changes to it do not reach the stored list; null
		/// when nothing has been unpacked.
		/// </summary>
		[XmlElement("resourceTargetDecompressedFiles")]
		[JsonProperty("resourceTargetDecompressedFiles")]
		public string[] ResourceTargetDecompressedFiles
		{
			get
			{
				if (!HasResourceTargetDecompressedFiles)
				{
					return null;
				}
				return _resourceTargetDecompressedFiles.ToArray();
			}
		}

		[XmlIgnore()]
		[JsonIgnore()]
		public bool HasResourceTargetDecompressedFiles
		{
			get
			{
				return _resourceTargetDecompressedFiles != null && _resourceTargetDecompressedFiles.Count > 0;
			}
		}

		#endregion Properties
		// ==================================================================================================================
		#region Events

		public event EventHandler DownloadStart;
		/// <summary>
		/// A download raises DownloadStart, then DownloadValidate through the downloader, then
		/// DownloadSuccess or DownloadFailed, then DownloadComplete, and finally Ready or Error.
		/// </summary>
		public event OperationCompleteEventHandler DownloadValidate;
		public event OperationCompleteEventHandler DownloadSuccess;
		public event OperationCompleteEventHandler DownloadFailed;
		public event OperationCompleteEventHandler DownloadComplete;

		public event OperationCompleteEventHandler Ready;
		public event OperationCompleteEventHandler Error;

		public event EventHandler Removed;

		#endregion Events
		// ==================================================================================================================
		#region Static Fields

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The extensions that ResourceTargetFileIsCompressed treats as archives; ".zip" goes to
		/// ZipArchive and the rest to GZipStream.
		/// </summary>
		private readonly static string[] _compressedExtensions = {
			".zip"
			, ".gz"
			, ".gzip"
		};

		#endregion Static Fields
		// ==================================================================================================================
		#region Private Fields

		private readonly object _loaderSyncLock = new object();
		private readonly object _saveSyncLock = new object();
		private object _resizeSyncLock = new object();
		private object _resizeTransparentSyncLock = new object();

		/// <summary>
		/// Caches a positive existence result; DeleteResourceFile resets it, and a negative result
		/// is never cached.
		/// </summary>
		private bool _resourceFileExistsChecked;

		private bool _resourceTargetFileExtensionChecked;
		private string _resourceTargetFileExtension;
		/// <summary>
		/// When non-empty this wins over NameOnly plus Extension in ResourceTargetFileName; a null
		/// assignment returns the name to being built from those fields.
		/// </summary>
		private string _resourceTargetFileNameOverride;

		private string _cacheKey;

		private object _resourceObject;

		/// <summary>
		/// Read only through ResourceFileDownloadFailed, which also requires an attempt.
		/// </summary>
		private bool _resourceDownloadFailed;

		private List<string> _resourceTargetDecompressedFiles;

		#endregion Private Fields
		// ==================================================================================================================
		#region Constructors

		public ResourceFile()
		{
		}

		/// <summary>
		/// Splits the file name first: "report.csv" gives NameOnly "report" and extension ".csv",
		/// while "report" gives an empty extension, which the getter later fills from the URL path.
		/// </summary>
		public ResourceFile(
			Uri resourceUrl,
			string resourceTargetFileName,
			string resourceTargetDirectory,
			bool useResourceTargetFileExtension = false,
			bool allowQueryStringCacheKey = true,
			bool autoStartDownload = true,
			bool async = false,
			EventHandler[] resourceDownloadStartHandlers = null,
			OperationCompleteEventHandler[] resourceDownloadValidateHandlers = null,
			OperationCompleteEventHandler[] resourceDownloadSuccessHandlers = null,
			OperationCompleteEventHandler[] resourceDownloadFailedHandlers = null,
			OperationCompleteEventHandler[] resourceDownloadCompleteHandlers = null,
			OperationCompleteEventHandler[] resourceReadyHandlers = null,
			OperationCompleteEventHandler[] resourceErrorHandlers = null
		)
		{
			ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(resourceTargetFileName);
			ResourceTargetFileExtension = Path.GetExtension(resourceTargetFileName);
			UseResourceTargetFileExtension = useResourceTargetFileExtension;

			ResourceUrl = resourceUrl;
			AllowQueryStringCacheKey = allowQueryStringCacheKey;
			ResourceTargetDirectory = resourceTargetDirectory;

			if (resourceDownloadStartHandlers != null && resourceDownloadStartHandlers.Length > 0)
			{
				foreach (EventHandler handler in resourceDownloadStartHandlers)
				{
					DownloadStart += handler;
				}
			}
			if (resourceDownloadValidateHandlers != null && resourceDownloadValidateHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceDownloadValidateHandlers)
				{
					DownloadValidate += handler;
				}
			}
			if (resourceDownloadSuccessHandlers != null && resourceDownloadSuccessHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceDownloadSuccessHandlers)
				{
					DownloadSuccess += handler;
				}
			}
			if (resourceDownloadFailedHandlers != null && resourceDownloadFailedHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceDownloadFailedHandlers)
				{
					DownloadFailed += handler;
				}
			}
			if (resourceDownloadCompleteHandlers != null && resourceDownloadCompleteHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceDownloadCompleteHandlers)
				{
					DownloadComplete += handler;
				}
			}
			if (resourceReadyHandlers != null && resourceReadyHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceReadyHandlers)
				{
					Ready += handler;
				}
			}
			if (resourceErrorHandlers != null && resourceErrorHandlers.Length > 0)
			{
				foreach (OperationCompleteEventHandler handler in resourceErrorHandlers)
				{
					Error += handler;
				}
			}

			// In async mode the check runs on a background thread and any download it starts is
			// asynchronous as well; otherwise CheckLocalResource runs the check and any download
			// on the calling thread before the constructor returns.
			if (async)
			{
				CheckLocalResourceAsync(autoStartDownload);
				return;
			}
			CheckLocalResource(autoStartDownload);
		}

		/// <summary>
		/// Wraps content that is already in memory: the object is set before the existence check,
		/// so its length becomes the size the target file must have.
		/// </summary>
		public ResourceFile(
			Uri resourceUrl,
			object resourceObject,
			string resourceTargetFileName,
			string resourceTargetDirectory,
			string resourceCacheKey = null,
			bool useResourceTargetFileExtension = false,
			bool allowQueryStringCacheKey = true
		)
		{
			ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(resourceTargetFileName);
			ResourceTargetFileExtension = Path.GetExtension(resourceTargetFileName);
			UseResourceTargetFileExtension = useResourceTargetFileExtension;

			ResourceUrl = resourceUrl;
			AllowQueryStringCacheKey = allowQueryStringCacheKey;
			ResourceTargetDirectory = resourceTargetDirectory;

			ResourceObject = resourceObject;
			if (!string.IsNullOrEmpty(resourceCacheKey))
			{
				CacheKey = resourceCacheKey;
			}

			// An existing file is kept rather than overwritten; when no file exists and the object
			// cannot be saved (for example an unsupported type), the instance is marked not
			// persistable.
			if (!ResourceTargetFileExists)
			{
				if (!SaveResourceObject(false))
				{
					IsPersistable = false;
				}
			}

			// Marking the object as just validated stops IsValidationRequired from asking for a
			// download until the TTL runs out.
			LastValidatedDateTime = DateTime.Now;
		}

		#endregion Constructors
		// ==================================================================================================================
		#region Static Methods

		protected internal static string GetUrlCacheKey(Uri url, bool allowQueryString)
		{
			// With the query allowed the URI text is the key as it stands; a null URL throws here,
			// whatever the flag.
			if (allowQueryString)
			{
				return url.ToString();
			}

			// Rebuilds the URI without its query, so "/list?page=2" and "/list?page=3" on the same
			// host give the same key.
			var builder = new UriBuilder(url)
			{
				Query = null
			};
			return builder.ToString();
		}

		/// <summary>
		/// Nulls sort first (two nulls are equal), then files are ordered by CacheKey and, for
		/// equal keys, by the URL text; both are culture-sensitive string comparisons.
		/// </summary>
		public int Compare(ResourceFile resourceFile1, ResourceFile resourceFile2)
		{
			if (resourceFile1 == null)
			{
				if (resourceFile2 == null)
				{
					return 0;
				}
				return -1;
			}
			if (resourceFile2 == null)
			{
				return 1;
			}
			int c = string.Compare(resourceFile1.CacheKey, resourceFile2.CacheKey);
			if (c != 0)
			{
				return c;
			}
			c = string.Compare(resourceFile1.ResourceUrl.ToString(), resourceFile2.ResourceUrl.ToString());
			return c;
		}

		/// <summary>
		/// Returns true at once when == holds; otherwise two files are equal when Compare finds the
		/// same CacheKey and URL text.
		/// </summary>
		public bool Equals(ResourceFile resourceFile1, ResourceFile resourceFile2)
		{
			if (resourceFile1 == resourceFile2)
			{
				return true;
			}
			return Compare(resourceFile1, resourceFile2) == 0;
		}

		#endregion Static Methods
		// ==================================================================================================================
		#region Public Methods

		public void CheckLocalResourceAsync(bool autoStartDownload = true)
		{
			// Runs on a background thread with async left at its default of true, so a download
			// this starts is asynchronous too.
			ThreadUtility.StartBackgroundThread(
				() => CheckLocalResourceOrDownloadAsyncDo(autoStartDownload),
				"ResourceFileController.CheckLocalResourceAsync"
			);
		}

		/// <summary>
		/// Runs on the calling thread; if a download is needed it is synchronous, and the events
		/// are raised before this method returns.
		/// </summary>
		public void CheckLocalResource(bool autoStartDownload = true)
		{
			CheckLocalResourceOrDownloadAsyncDo(autoStartDownload, false);
		}

		/// <summary>
		/// The Removed event is raised whether or not a file was actually deleted.
		/// </summary>
		public void RemoveResourceFile()
		{
			DeleteResourceFile();
			Removed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns false without deleting when ResourceTargetFileExists is false, which includes
		/// every time a download is running.
		/// </summary>
		protected virtual bool DeleteResourceFile()
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			if (!ResourceTargetFileExists)
			{
				return false;
			}
			
			var file = ResourceTargetFileFullName;
			IoUtility.FileDelete(file);
			// The reset fields make the next existence check read the disk, make
			// IsValidationRequired true, and drop the loaded content.
			_resourceFileExistsChecked = false;

			LastValidatedDateTime = null;

			_resourceObject = null;
			return true;
		}

		/// <summary>
		/// Returns true when a download is running or has been started, and false when none is
		/// needed (after raising DownloadComplete with null args) or when the downloader cannot be
		/// created. Errors in the checks or in starting the download are reported and rethrown.
		/// </summary>
		protected bool StartDownload(bool async = true)
		{
			try
			{
				if (Downloader != null)
				{
					return true;
				}
				if (IsDownloadingResource)
				{
					return true;
				}
				// A fresh local copy needs no download, yet DownloadComplete is still raised, so
				// callers waiting on that event are released.
				if (ResourceTargetFileExists && !IsValidationRequired)
				{
					OnDownloadComplete(null);
					return false;
				}
				// The checks are repeated under the lock, because another thread may have started
				// a download between the first checks and the lock.
				lock (DownloaderSyncLock)
				{
					if (Downloader != null)
					{
						return true;
					}
					if (IsDownloadingResource)
					{
						return true;
					}
					if (ResourceTargetFileExists && !IsValidationRequired)
					{
						OnDownloadComplete(null);
						return false;
					}

					_logger.Info("CacheKey={0}", CacheKey);

					// lock : just to ensure a complete memory lock
					lock (_loaderSyncLock) { }

					// The outcome fields are reset before the downloader exists, so a failure
					// reported from here on is tied to this attempt.
					ResourceFileDownloadCancelled = false;
					ResourceFileDownloadFailed = false;
					ResourceFileDownloadException = null;
					ResourceFileDownloadAttempted = true;

					ResourceFileDownloadStartDateTime = DateTime.Now;
					ResourceFileDownloadState = DownloadStates.Downloading;

					try
					{
						// After an earlier extraction the compressed name is swapped back in.
						// Example: NameOnly "data", Ext ".json", Original "data.json.zip" become
						// NameOnly "data.json", Ext ".zip", with "data.json" kept as the revert
						// name.
						if (HasResourceTargetFileNameOriginal)
						{
							ResourceTargetFileNameRevertOnError = ResourceTargetFileName;
							ResourceTargetFileExtension = Path.GetExtension(ResourceTargetFileNameOriginal);
							ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(ResourceTargetFileNameOriginal);
							ResourceTargetFileName = null;
							ResourceTargetFileNameOriginal = null;
						}
					
						Downloader = FileDownloader.CreateDownloader(ResourceUrl, ResourceTargetDirectory, ResourceTargetFileName);
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex);

						OnDownloadFailed(ex, false);
						return false;
					}
					// IsDownloadingResource is still false at this point, so this reflects the
					// file on disk. When both the file and its last update time are known, the
					// policy is built from that time; otherwise the default request cache level is
					// used.
					if (ResourceTargetFileExists)
					{
						if (HasLastUpdatedDateTimeUtc)
						{
							Downloader.CachePolicy = new FileDownloaderCachePolicy(LastUpdatedDateTimeUtc.Value);
						}
						else
						{
							Downloader.CachePolicy = new FileDownloaderCachePolicy(System.Net.Cache.RequestCacheLevel.Default);
						}
					}
					else{
						Downloader.CachePolicy = new FileDownloaderCachePolicy(System.Net.Cache.RequestCacheLevel.Default);
					}
					Downloader.DownloaderValidate += FileDownloader_Validate;
					Downloader.DownloaderCompleted += FileDownloader_Completed;

					// Not Downloading is Metadata
					if (!HasResourceTargetFileExtension)
					{
						Downloader.DownloaderProgressChanged += FileDownloader_ProgressChanged;
					}

					// Set before the lock is released, so a second caller sees the download as
					// running and returns true.
					IsDownloadingResource = true;
				}
				// Raised outside the lock, so handlers that call back into this object do not run
				// while DownloaderSyncLock is held.
				OnDownloadStart();

				if (async)
				{
					Downloader.StartDownloadAsync();
				}
				else
				{
					Downloader.Download();
				}

				return true;
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
				throw;
			}
		}

		public void CancelDownload()
		{
			// The flag is set before the downloader is stopped, so FileDownloader_Completed sees
			// the cancellation and deletes the partial file.
			ResourceFileDownloadCancelled = true;
			try
			{
				if (Downloader != null)
				{
					// The lock keeps FileDownloader_Completed or OnDisposing from replacing the
					// downloader while it is being stopped; the null-conditional call covers a
					// downloader dropped between the check and the lock.
					lock (DownloaderSyncLock)
					{
						Downloader?.StopDownload();
					}
				}
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex, "An error occurred.");
			}
		}

		#endregion Public Methods
		// ==================================================================================================================
		#region IEquatable<ResourceFile> Interface

		bool IEquatable<ResourceFile>.Equals(ResourceFile other)
		{
			return Equals(this, other);
		}

		#endregion IEquatable<ResourceFile> Interface
		// ==================================================================================================================
		#region IComparable Interface

		int IComparable.CompareTo(object obj)
		{
			// Any argument that is not a ResourceFile, null included, returns -1, so this instance
			// sorts before it.
			if (!(obj is ResourceFile))
			{
				return -1;
			}
			return Compare(this, (ResourceFile)obj);
		}

		int IComparable<ResourceFile>.CompareTo(ResourceFile other)
		{
			return Compare(this, other);
		}

		#endregion IComparable Interface
		// ==================================================================================================================
		#region Object Override

		public override int GetHashCode()
		{
			// Hashes on CacheKey, the first field Compare orders by.
			return CacheKey.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Objects of other types fall back to the base comparison.
			if (!(obj is ResourceFile))
			{
				return base.Equals(obj);
			}
			return Equals(this, (ResourceFile)obj);
		}

		#endregion Object Override
		// ==================================================================================================================
		#region Private Methods

		private void LoadLocalResourceOrDownloadAsyncDo(bool autoStartDownload = true, bool async = true)
		{
			LoadLocalResourceIfNeeded();
			CheckLocalResourceOrDownloadAsyncDo(autoStartDownload, async);
		}

		/// <summary>
		/// Fills the object with the target file's bytes whenever the file is present and no
		/// download is running. A missing directory returns false at once, and a read error is
		/// logged and returns whether an older object is still held.
		/// </summary>
		private bool LoadLocalResource()
		{
			// lock : this may be called by multiple threads...
			lock (_loaderSyncLock)
			{
				try
				{
					if (!Directory.Exists(ResourceTargetDirectory))
					{
						return false;
					}
					if (ResourceTargetFileExists)
					{
						var targetFile = ResourceTargetFileFullName;
						_resourceObject = IoUtility.FileReadBytes(targetFile);
					}
				}
				catch (Exception ex)
				{
					TelemetryApi.Instance.SendException(ex);
					_logger.Error(ex, "An error occurred.");
				}
				return _resourceObject != null;
			}
		}

		/// <summary>
		/// Checks once without the lock and once inside it, so concurrent readers load the file
		/// only once; the lock is re-entrant, so LoadLocalResource taking it again does not block.
		/// </summary>
		private bool LoadLocalResourceIfNeeded()
		{
			if (HasResourceObject)
			{
				return true;
			}
			// lock / loval thread lock : do this to not lock async...
			lock (_loaderSyncLock)
			{
				if (HasResourceObject)
				{
					return true;
				}
				return LoadLocalResource();
			}
		}
		
		/// <summary>
		/// Defaults to not downloading, unlike the public callers, which pass true.
		/// </summary>
		private void CheckLocalResourceOrDownloadAsyncDo(bool autoStartDownload = false, bool async = true)
		{
			// lock : just to ensure a complete memory lock
			lock (_loaderSyncLock) { }
				
			// A download that is due takes priority; its outcome is reported later through the
			// download events instead of Ready or Error here.
			if (autoStartDownload && IsValidationRequired)
			{
				StartDownload(async);
			}
			else if (CheckLocalResourceExists())
			{
				_resourceFileExistsChecked = true;
				OnResourceReady();
			}
			else if (HasResourceObject)
			{
				OnResourceReady();
			}
			else
			{
				OnResourceError();
			}
		}

		/// <summary>
		/// A cached positive result returns at once; the lock orders this check against loads and
		/// the download completion, which also take _loaderSyncLock.
		/// </summary>
		private bool CheckLocalResourceExists()
		{
			// lock / local thread lock : don't want to conflict with the async download if it updated prior to a sync call...
			lock (_loaderSyncLock)
			{
				return _resourceFileExistsChecked || CheckLocalResourceFileExists();
			}
		}

		private bool CheckLocalResourceFileExists()
		{
			try
			{
				// By default the file only has to be non-empty. When content is in memory its size
				// is the requirement: a 2048-byte array requires 2048 and the string "hello"
				// requires 5 (its character count); other object types keep 1.
				long requiredLength = 1;
				lock (ResourceObjectSyncLock)
				{
					if (HasResourceObject)
					{
						// HasResourceObject was just checked, so this getter returns the field and
						// does not load from disk.
						var resourceObject = ResourceObject;
						if (resourceObject != null)
						{
							if (resourceObject is byte[] resourceObjectBytes)
							{
								requiredLength = resourceObjectBytes.Length;
							}
							else if (resourceObject is Stream resourceObjectStream)
							{
								requiredLength = resourceObjectStream.Length;
							}
							else if (resourceObject is string resourceObjectString)
							{
								requiredLength = resourceObjectString.Length;
							}
						}
					}
				}

				var targetFile = ResourceTargetFileFullName;
				if (IoUtility.FileExistsAndNotEmpty(targetFile, requiredLength))
				{
					return true;
				}

				if (IoUtility.FileExists(targetFile))
				{
					_logger.Error("The resource file '{0}' exists however the length validation requirement of '{1}' failed.", targetFile, requiredLength);
				}

				// Fix issue where extensioned file is saved but webserver was incorrect and resource is missing extension.
				if (HasResourceTargetFileExtension)
				{
					var targetFileNoExtension = IoUtility.FileGetFullNameNoExtension(targetFile);
					if (IoUtility.FileExistsAndNotEmpty(targetFileNoExtension, 1))
					{
						// When the extension is in use, the extensionless file is moved to the
						// expected name, and the size requirement is checked again under the
						// resulting name.
						if (UseResourceTargetFileExtension)
						{
							_logger.Debug("Moving Extensionless File to Extensioned File");

							try
							{
								if (IoUtility.FileMove(targetFileNoExtension, targetFile))
								{
									// After a successful move any override is cleared, so the name
									// is again built from NameOnly plus Extension.
									ResourceTargetFileName = null;
								}
							}
							catch
							{
								// If the move throws, the override points at the extensionless
								// file instead, so later reads use that file.
								ResourceTargetFileName = targetFileNoExtension;
							}
							return IoUtility.FileExistsAndNotEmpty(ResourceTargetFileFullName, requiredLength);
						}
						// When the extension is not used, any non-empty extensionless file is
						// accepted, without the size requirement.
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
			}
			return false;
		}

		// lock stub, internal is lock stub
		internal bool SaveResourceObject(bool overwriteExisting)
		{
			if (!HasResourceObject)
			{
				return false;
			}
			lock (_saveSyncLock)
			{
				_logger.Info("CacheKey={0}", CacheKey);

				var targetFile = ResourceTargetFileFullName;
				if (IoUtility.FileExists(targetFile))
				{
					if (!overwriteExisting)
					{
						return false;
					}
					IoUtility.FileDelete(targetFile);
				}
				IoUtility.DirectoryCreate(ResourceTargetDirectory, false);
				lock (ResourceObjectSyncLock)
				{
					// Byte arrays, streams, strings and SerializationBase objects each get their
					// own writer; any other type falls through and returns false.
					if (ResourceObject is byte[] saveObjectBytes)
					{
						IoUtility.FileWriteBytes(targetFile, saveObjectBytes);
						return IoUtility.FileExists(targetFile);
					}
					if (ResourceObject is Stream saveObjectStream)
					{
						IoUtility.FileWriteStream(targetFile, saveObjectStream);
						return IoUtility.FileExists(targetFile);
					}
					if (ResourceObject is string saveObjectString)
					{
						IoUtility.FileWriteString(targetFile, saveObjectString, null);
						return IoUtility.FileExists(targetFile);
					}
					if (ResourceObject is SerializationBase saveObjectXml)
					{
						saveObjectXml.SaveXml(targetFile);
						return IoUtility.FileExists(targetFile);
					}
				}
				return false;
			}
		}

		// ------------------------------------------------------------------------------------------------------------------------
		// Raise Events

		private EventArgs OnDownloadStart()
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			if (DownloadStart == null)
			{
				return null;
			}

			var args = new EventArgs();
			DownloadStart.Invoke(this, args);
			return args;
		}

		/// <summary>
		/// The args start as a success; FileDownloader_Validate reads whether a handler changed
		/// them.
		/// </summary>
		private OperationCompleteEventArgs OnDownloadValidate()
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			if (DownloadValidate == null)
			{
				return null;
			}

			var args = new OperationCompleteEventArgs(true, null, false);
			DownloadValidate.Invoke(this, args);
			return args;
		}

		// lock stub, internal is lock stub
		internal void RaiseDownloadSuccess()
		{
			if (HasResourceObjectOrResourceTargetFile)
			{
				OnDownloadSuccess();
			}
		}

		private void OnDownloadSuccess()
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			// The failure fields are cleared so that ResourceFileDownloadFailed and
			// ResourceFileDownloadException describe this outcome.
			ResourceFileDownloadState = DownloadStates.DownloadReady;
			ResourceFileDownloadFailed = false;
			ResourceFileDownloadException = null;
			ResourceFileDownloadCancelled = false;

			var args = new OperationCompleteEventArgs(true, null, false);
			try
			{
				DownloadSuccess?.Invoke(this, args);
			}
			finally
			{
				OnDownloadComplete(args);
				OnResourceReady(args);
			}
		}

		// lock stub, internal is lock stub
		internal void RaiseDownloadFailed()
		{
			if (!HasResourceObjectOrResourceTargetFile)
			{
				OnDownloadFailed(ResourceFileDownloadException, ResourceFileDownloadCancelled);
			}
		}

		private void OnDownloadFailed(Exception ex, bool cancelled)
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			ResourceFileDownloadState = DownloadStates.DownloadFailed;
			ResourceFileDownloadFailed = true;
			ResourceFileDownloadException = ex;
			ResourceFileDownloadCancelled = cancelled;

			var args = new OperationCompleteEventArgs(false, ex, cancelled);
			try
			{
				DownloadFailed?.Invoke(this, args);
			}
			finally
			{
				OnDownloadComplete(args);
				OnResourceError(args);
			}
		}

		/// <summary>
		/// The args are null when StartDownload finds that no download is needed.
		/// </summary>
		private void OnDownloadComplete(OperationCompleteEventArgs args)
		{
			IsDownloadingResource = false;
			ResourceFileDownloadStartDateTime = DateTime.MinValue;

			DownloadComplete?.Invoke(this, args);
		}

		// lock stub, internal is lock stub
		internal void RaiseResourceReady()
		{
			if (HasResourceObjectOrResourceTargetFile)
			{
				OnResourceReady();
			}
		}

		private void OnResourceReady(OperationCompleteEventArgs args = null)
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			if (args == null)
			{
				args = new OperationCompleteEventArgs(true, null, false);
			}

			Ready?.Invoke(this, args);
		}

		private void OnResourceError(OperationCompleteEventArgs args = null)
		{
			_logger.Debug("CacheKey={0}", CacheKey);

			if (args == null)
			{
				args = new OperationCompleteEventArgs(true, null, false);
			}

			Error?.Invoke(this, args);
		}

		#endregion Private Methods
		// ==================================================================================================================
		#region Events

		private void FileDownloader_ProgressChanged(object sender, FileDownloaderProgressChangedEventArgs e)
		{
			// Unsubscribing first makes this run only for the first progress report of a download.
			Downloader.DownloaderProgressChanged -= FileDownloader_ProgressChanged;
			try
			{
				// This is a metadata resource, and extension not yet set...
				if (HasResourceTargetFileExtension || Downloader == null)
				{
					return;
				}
				var extension = Path.GetExtension(Downloader.DownloadingFileName);
				if (!string.IsNullOrEmpty(extension))
				{
					_logger.Debug("Setting ResourceTargetFileExtension {0}", extension);

					ResourceTargetFileExtension = extension;
				}
				// Marked as checked even when the reported name has no extension, so the getter
				// does not fall back to the URL path.
				_resourceTargetFileExtensionChecked = true;
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex, "An error occurred.");
			}
			finally
			{
				// Always hands the downloader the name to write under. Example: with NameOnly "r1"
				// and a reported name "report.pdf", this is "r1.pdf" when the extension is in use
				// and "r1" otherwise.
				e.FileName = ResourceTargetFileName;
			}
		}

		private void FileDownloader_Validate(object sender, FileDownloaderCompletedEventArgs e)
		{
			var args = OnDownloadValidate();
			// No subscribers, or a handler that leaves Success true, accepts the download;
			// otherwise the handler's cancel flag and exception are copied onto the downloader's
			// args.
			if (args == null || args.Success)
			{
				return;
			}
			_logger.Error("Failed: {0}", CacheKey);
			e.Cancelled = args.Cancel;
			e.Exception = args.Exception;
		}

		private void FileDownloader_Completed(object sender, FileDownloaderCompletedEventArgs e)
		{
			DateTime? serverLastModifiedDate = null;

			// lock : do this to avoid the destructor attempting to modify Downloader before we get settings copied...
			lock (DownloaderSyncLock)
			{
				// The server date is copied and the handlers detached before the downloader is
				// dropped, because it cannot be reached once it is null.
				if (Downloader != null)
				{
					if (Downloader.CachePolicy != null)
					{
						serverLastModifiedDate = Downloader.CachePolicy.ServerLastModifiedDate;
					}

					Downloader.DownloaderProgressChanged -= FileDownloader_ProgressChanged;
					Downloader.DownloaderValidate -= FileDownloader_Validate;
					Downloader.DownloaderCompleted -= FileDownloader_Completed;
					Downloader = null;
				}
				// Cleared before the steps below, so ResourceTargetFileExists can report true
				// again and DeleteResourceFile can act.
				IsDownloadingResource = false;
			}

			try
			{
				var notModified = false;
				// A 304 response arrives as a WebException; it means the local copy is still
				// current, so the file is kept and only the validation time is renewed.
				if (e.Exception is WebException webEx && webEx.Response != null)
				{
					using (var httpResponse = webEx.Response as HttpWebResponse)
					{
						if (httpResponse.StatusCode == HttpStatusCode.NotModified)
						{
							_logger.Debug("CacheKey={0}", CacheKey);

							LastValidatedDateTime = DateTime.Now;

							notModified = true;
						}
					}
				}

				var extractFailed = false;
				// Only a new, complete and uncancelled download updates the last-modified time,
				// reloads the content and unpacks it.
				if (!notModified && e.IsSuccessful && !ResourceFileDownloadCancelled)
				{
					LastUpdatedDateTimeUtc = (!DateTimeUtility.IsNull(serverLastModifiedDate) ? serverLastModifiedDate.Value : DateTime.UtcNow);

					// The new content replaces any object loaded from an older file.
					// lock : just to ensure a complete memory lock
					lock (_loaderSyncLock)
					{
						LoadLocalResource();
					}

					LastValidatedDateTime = DateTime.Now;
					// ResourceTargetFileExtract also returns false for a file that is not
					// compressed, so extractFailed is then true; it is read only when a name swap
					// is pending.
					extractFailed = !ResourceTargetFileExtract(true);
				}

				// A failed or cancelled transfer removes the target file. A 304 never does,
				// because the existing copy is still current. This runs before a swapped name is
				// restored below, so only the partial compressed download is removed.
				if (!notModified)
				{
					if (ResourceFileDownloadCancelled || !e.IsSuccessful)
					{
						try
						{
							DeleteResourceFile();
						}
						catch (Exception ex)
						{
							TelemetryApi.Instance.SendException(ex);
							_logger.Error(ex, "An error occurred.");
						}
					}
				}

				// Example: with the compressed name "data.json.zip" in use and revert name
				// "data.json", a 304, failure, cancellation or failed extraction restores NameOnly
				// "data" and Ext ".json" and puts "data.json.zip" back as Original for the next
				// download.
				if (HasResourceTargetFileNameRevertOnError)
				{
					if (notModified || !e.IsSuccessful || ResourceFileDownloadCancelled || extractFailed)
					{
						ResourceTargetFileNameOriginal = ResourceTargetFileName;
						ResourceTargetFileExtension = Path.GetExtension(ResourceTargetFileNameRevertOnError);
						ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(ResourceTargetFileNameRevertOnError);
						ResourceTargetFileName = null;
					}
					ResourceTargetFileNameRevertOnError = null;
				}

				// The final outcome rests on the disk: a file that still meets the size check
				// counts as success, even after a 304.
				if (!CheckLocalResourceExists())
				{
					OnDownloadFailed(e.Exception, e.Cancelled || ResourceFileDownloadCancelled);
				}
				else
				{
					OnDownloadSuccess();
				}
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				try
				{
					DeleteResourceFile();
				}
				catch (Exception ex2)
				{
					TelemetryApi.Instance.SendException(ex2);
					_logger.Error(ex2, "An error occurred.");
				}
				OnDownloadFailed(ex, false);
			}
		}

		/// <summary>
		/// Returns true when files were unpacked or the archive was replaced by its content, and
		/// false for uncompressed files, empty archives or a gzip target that exists when overwrite
		/// is false. Exceptions propagate to the caller.
		/// </summary>
		protected virtual bool ResourceTargetFileExtract(bool overwrite)
		{
			if (!ResourceTargetFileIsCompressed)
			{
				return false;
			}

			_logger.Info("CacheKey={0}", CacheKey);

			var removeSourceFile = false;
			var filesDecompressed = false;

			var sourceFile = ResourceTargetFileFullName;
			// The destination drops the archive extension: "data.json.zip" unpacks to "data.json"
			// in the same directory.
			var destinationFile = Path.Combine(ResourceTargetDirectory, ResourceTargetFileNameOnly);

			try
			{
				using (var fs = IoUtility.FileGetStream(sourceFile))
				{
					if (string.Compare(ResourceTargetFileExtension, ".zip", true) == 0)
					{
						using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
						{
							// A single-entry archive replaces the resource: it is unpacked under
							// the shorter name, the name fields move to it (NameOnly "data", Ext
							// ".json"), and the archive is deleted afterwards.
							if (archive.Entries.Count == 1)
							{
								_logger.Debug("Changing Compressed File to Decompressed: {0}", CacheKey);

								archive.Entries[0].ExtractToFile(destinationFile, overwrite);

								ResourceTargetFileNameOriginal = (ResourceTargetFileNameOnly + ResourceTargetFileExtension);
								var newExtension = Path.GetExtension(ResourceTargetFileNameOnly);
								ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(ResourceTargetFileNameOnly);
								ResourceTargetFileExtension = newExtension;
								_resourceTargetFileExtensionChecked = true;
								// Keeps the inner extension in the name when there is one;
								// "data.gz" yields an empty extension, so the name becomes plain
								// "data".
								UseResourceTargetFileExtension = !string.IsNullOrEmpty(newExtension);
								LoadLocalResource();

								removeSourceFile = true;
							}
							else if (archive.Entries.Count > 0)
							{
								_logger.Debug("Extracting Compressed File to SubDirectory: {0}", destinationFile);

								IoUtility.DirectoryCreate(destinationFile, false);
								// A trailing separator is added so that the prefix check rejects a
								// sibling directory such as "data2" when the root is "data".
								var destinationRoot = Path.GetFullPath(destinationFile);
								if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
								{
									destinationRoot += Path.DirectorySeparatorChar;
								}
								foreach (var entry in archive.Entries)
								{
									_logger.Debug("Extracting Compressed File: {0}", entry.FullName);

									var entryPath = Path.Combine(destinationFile, entry.FullName);
									// Entries whose full path ends up outside the root (for
									// example through ".." segments) are skipped.
									if (!Path.GetFullPath(entryPath).StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
									{
										_logger.Error("Skipping compressed entry outside of the extraction directory: {0}", entry.FullName);
										continue;
									}
									// Subfolders are created first; a folder entry has no name and
									// needs nothing more.
									IoUtility.DirectoryCreate(entryPath, true);
									if (string.IsNullOrEmpty(entry.Name))
									{
										continue;
									}
									entry.ExtractToFile(entryPath, overwrite);
									filesDecompressed = true;

									// Only files confirmed on disk are recorded; the list keeps
									// growing across calls.
									if (IoUtility.FileExists(entryPath))
									{
										if (_resourceTargetDecompressedFiles == null)
										{
											_resourceTargetDecompressedFiles = new List<string>();
										}
										_resourceTargetDecompressedFiles.Add(entryPath);
									}
								}
							}
						}
					}
					else
					{
						// other for now is gzip...
						if (IoUtility.FileExists(destinationFile))
						{
							if (!overwrite)
							{
								return false;
							}
							IoUtility.FileDelete(destinationFile);
						}
						using (var target = IoUtility.FileGetStream(destinationFile, true))
						{
							using (var gZipStream = new GZipStream(fs, CompressionMode.Decompress))
							{
								_logger.Debug("Changing Compressed File to Decompressed: {0}", CacheKey);

								gZipStream.CopyTo(target);
								ResourceTargetFileNameOriginal = (ResourceTargetFileNameOnly + ResourceTargetFileExtension);
								var newExtension = Path.GetExtension(ResourceTargetFileNameOnly);
								ResourceTargetFileNameOnly = Path.GetFileNameWithoutExtension(ResourceTargetFileNameOnly);
								ResourceTargetFileExtension = newExtension;
								_resourceTargetFileExtensionChecked = true;
								UseResourceTargetFileExtension = !string.IsNullOrEmpty(newExtension);
								LoadLocalResource();

								removeSourceFile = true;
							}
						}
					}
				}
			}
			finally
			{
				// This runs after the using block has closed the archive stream, so the source
				// file is no longer open when it is deleted.
				if (removeSourceFile)
				{
					IoUtility.FileDelete(sourceFile);
				}
			}
			return filesDecompressed || removeSourceFile;
		}

		// ------------------------------------------------------------------------------------------------------------------------
		#region CopyFrom

		public override void CopyFrom(ICloneable o, CloneParameters parameters = null)
		{
			// Copies the persisted state, the download status and the object reference (not the
			// object itself); the decompressed list is cloned, while event subscriptions and the
			// active downloader stay with the receiver.
			base.CopyFrom(o, parameters);

			if (!(o is ResourceFile))
			{
				return;
			}

			var resourceFile = (ResourceFile)o;

			ResourceTargetFileNameOnly = resourceFile.ResourceTargetFileNameOnly;
			ResourceTargetDirectory = resourceFile.ResourceTargetDirectory;
			UseResourceTargetFileExtension = resourceFile.UseResourceTargetFileExtension;

			_resourceTargetFileExtensionChecked = resourceFile._resourceTargetFileExtensionChecked;
			_resourceTargetFileExtension = resourceFile._resourceTargetFileExtension;
			_resourceTargetFileNameOverride = resourceFile._resourceTargetFileNameOverride;
			ResourceUrl = resourceFile.ResourceUrl;
			AllowQueryStringCacheKey = resourceFile.AllowQueryStringCacheKey;

			_cacheKey = resourceFile._cacheKey;
			LastUpdatedDateTimeUtc = resourceFile.LastUpdatedDateTimeUtc;
			LastValidatedDateTime = resourceFile.LastValidatedDateTime;

			ValidationTtl = resourceFile.ValidationTtl;

			_resourceObject = resourceFile._resourceObject;

			_isPersistable = resourceFile._isPersistable;

			IsDownloadingResource = resourceFile.IsDownloadingResource;
			ResourceFileDownloadStartDateTime = resourceFile.ResourceFileDownloadStartDateTime;
			ResourceFileDownloadState = resourceFile.ResourceFileDownloadState;
			ResourceFileDownloadAttempted = resourceFile.ResourceFileDownloadAttempted;
			ResourceFileDownloadException = resourceFile.ResourceFileDownloadException;
			ResourceFileDownloadCancelled = resourceFile.ResourceFileDownloadCancelled;

			if (resourceFile._resourceTargetDecompressedFiles != null)
			{
				_resourceTargetDecompressedFiles = ListUtility.Clone(resourceFile._resourceTargetDecompressedFiles);
			}
		}

		#endregion CopyFrom
		// ------------------------------------------------------------------------------------------------------------------------
		#region Xml Serialization

		protected override void ReadXmlItem(SpiceXmlReader reader)
		{
			var localName = reader.LocalName;
			switch (localName)
			{
				case "cacheKey":
					CacheKey = reader.ReadElementAsString();
					return;
				case "resourceTargetFileNameOnly":
					ResourceTargetFileNameOnly = reader.ReadElementAsString();
					return;
				case "resourceTargetFileNameOriginal":
					ResourceTargetFileNameOriginal = reader.ReadElementAsString();
					return;
				// A stored extension, even an empty one, is marked as checked, so it is not
				// replaced by one derived from the URL.
				case "resourceTargetFileExtension":
					ResourceTargetFileExtension = reader.ReadElementAsString();
					_resourceTargetFileExtensionChecked = true;
					return;
				case "useResourceTargetFileExtension":
					UseResourceTargetFileExtension = reader.ReadElementAsBool();
					return;
				case "resourceTargetDirectory":
					ResourceTargetDirectory = reader.ReadElementAsString();
					return;
				case "resourceTargetDecompressedFiles":
					_resourceTargetDecompressedFiles = reader.ReadElementAsObject<List<string>>();
					return;
				case "resourceUrl":
					{
						// A value that is not an absolute URI is ignored, leaving ResourceUrl as
						// it was.
						if (!Uri.TryCreate(reader.ReadElementAsString(), UriKind.Absolute, out Uri resourceUrl))
						{
							return;
						}
						ResourceUrl = resourceUrl;
						return;
					}
				case "allowQueryStringCacheKey":
					AllowQueryStringCacheKey = reader.ReadElementAsBool();
					return;
				case "lastUpdatedDateTimeUtc":
					LastUpdatedDateTimeUtc = reader.ReadElementAsNullableDateTime(DateTimeStyles.RoundtripKind);
					return;
				case "lastValidatedDateTime":
					LastValidatedDateTime = reader.ReadElementAsNullableDateTime(DateTimeStyles.RoundtripKind);
					return;
				case "validationTtl":
					ValidationTtl = reader.ReadElementAsTimeSpan();
					return;
				// The wrapping element only moves the reader on; its children arrive here one by
				// one afterwards.
				case "resourceFile":
					reader.ReadNextNode();
					return;
			}
			// Element names not handled above go to the base class.
			base.ReadXmlItem(reader);
		}

		protected override void ReadXmlComplete(SpiceXmlReader reader)
		{
			base.ReadXmlComplete(reader);
			// After loading, the local copy is checked on a background thread without downloading,
			// which raises Ready or Error.
			CheckLocalResourceAsync(false);
		}

		protected override void WriteXmlElements(SpiceXmlWriter writer)
		{
			base.WriteXmlElements(writer);

			writer.WriteElementString("cacheKey", CacheKey);
			writer.WriteElementString("resourceTargetFileNameOnly", ResourceTargetFileNameOnly);
			if (!string.IsNullOrEmpty(ResourceTargetFileNameOriginal))
			{
				writer.WriteElementString("resourceTargetFileNameOriginal", ResourceTargetFileNameOriginal);
			}
			writer.WriteElementString("resourceTargetFileExtension", ResourceTargetFileExtension);
			// Written only when false, because a missing element leaves the property at its
			// default of true when read back.
			if (!UseResourceTargetFileExtension)
			{
				writer.WriteElementBool("useResourceTargetFileExtension", UseResourceTargetFileExtension);
			}
			writer.WriteElementString("resourceTargetDirectory", ResourceTargetDirectory);
			// Writing the extension above can derive it from the URL through the getter; this line
			// requires a URL to be set.
			writer.WriteElementString("resourceUrl", ResourceUrl.ToString());
			writer.WriteElementBool("allowQueryStringCacheKey", AllowQueryStringCacheKey);
			if (HasLastUpdatedDateTimeUtc)
			{
				writer.WriteElementDateTime("lastUpdatedDateTimeUtc", LastUpdatedDateTimeUtc.Value, DateTimeStyles.RoundtripKind);
			}
			if (HasLastValidatedDateTime)
			{
				writer.WriteElementDateTime("lastValidatedDateTime", LastValidatedDateTime.Value, DateTimeStyles.RoundtripKind);
			}
			// TimeSpan.ToString gives the constant format, so the one-day default is written as
			// "1.00:00:00".
			writer.WriteElementString("validationTtl", ValidationTtl.ToString());
			if (HasResourceTargetDecompressedFiles)
			{
				writer.WriteObject("resourceTargetDecompressedFiles", _resourceTargetDecompressedFiles);
			}
		}

		#endregion Xml Serialization
		// ------------------------------------------------------------------------------------------------------------------------
		#region Disposing

		protected override void OnDisposing()
		{
			base.OnDisposing();

			try
			{
				// The downloader is stopped and dropped under DownloaderSyncLock, so
				// FileDownloader_Completed, which takes the same lock, then finds it null and
				// skips detaching handlers.
				if (Downloader != null)
				{
					lock (DownloaderSyncLock)
					{
						if (Downloader != null)
						{
							try
							{
								Downloader.StopDownload();
							}
							catch (Exception ex)
							{
								TelemetryApi.Instance.SendException(ex);
								_logger.Error(ex, "An error occurred.");
							}
							Downloader = null;
						}
					}
				}

				// Dropping the content means a later read of ResourceObject loads the file from
				// disk again.
				_resourceObject = null;
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex, "An error occurred.");
			}
		}

		#endregion Disposing

		#endregion Events
	}
}
