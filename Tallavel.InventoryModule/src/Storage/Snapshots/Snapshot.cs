/*
 * Holds one inventory scan as a raw dictionary (ScanData) and exposes typed model views over it,
 * each built from ScanData the first time its property is read and then cached in a backing field.
 * FuseSnapshots merges the data of several snapshots into a new snapshot that also remembers its
 * sources. GetDiffSince and Equals both rely on Comparator, which uses reflection to pair up every
 * SnapshotElement-tagged property and method of two snapshots and hands each pair to a callback.
 * ToJson serializes only ScanData, and LogSnapshot writes that JSON out through LogFile.
 */
using Newtonsoft.Json;
using NLog;
using Tallavel.InventoryModule.Storage.Models;
using Tallavel.InventoryModule.Storage.Models.Collections;
using Tallavel.Logging;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using OperatingSystem = Tallavel.InventoryModule.Storage.Models.OperatingSystem;

namespace Tallavel.InventoryModule.Storage.Snapshots
{
	public class Snapshot
	{
		private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Backing fields for the lazy views stay null until the matching property is first read.
		/// After that the property returns the cached object rather than building a new one from
		/// ScanData.
		/// </summary>
		protected AntivirusList _antiviruses;

		protected StatList _stats;

		protected BatteryList _batteries;

		protected DesktopMonitorList _desktopMonitors;

		protected EventList _events;

		protected HotfixList _hotfixes;

		protected KeyboardList _keyboards;

		protected LogicalDiskList _logicalDisks;

		protected MemorySlotList _memorySlots;

		protected NetworkInterfaceList _networkInterfaces;

		protected NetworkUserList _networkUsers;

		protected NetworkUsageDetectionList _networkUsageDetections;

		protected OpenShareList _openShares;

		protected PeripheralDeviceList _peripheralDevices;

		protected PhysicalDiskList _physicalDisks;

		protected PhysicalMediaList _physicalMedias;

		protected PrinterList _printers;

		protected ProductList _products;

		protected ServiceList _services;

		protected ShareList _shares;

		protected SoftwareList _softwares;

		protected SoftwareLicenseList _softwareLicenses;

		protected VideoControllerList _videoControllers;

		protected ComputerSystem _computerSystem;

		protected Cpu _cpu;

		protected MiniDumps _minidumps;

		protected OperatingSystem _operatingSystem;

		protected Bios _bios;

		protected DeviceType _deviceType;

		protected ComputerSystemProduct _computerSystemProduct;

		protected SystemEnclosure _systemEnclosure;

		/// <summary>
		/// Set to DateTime.Now, which is local time, when the object is constructed, so it records
		/// when the snapshot object was created.
		/// </summary>
		public DateTime ScanTime { get; set; }

		public string Type { get; set; }

		/// <summary>
		/// A fresh Guid is made in every constructor, so fused, cast, diff and temporary snapshots
		/// each get their own identifier.
		/// </summary>
		public Guid Identifier { get; set; }

		/// <summary>
		/// The constructor stores the dictionary it is given, not a copy made here. Replacing
		/// ScanData after a view has been read leaves that view built from the earlier data.
		/// </summary>
		public IDictionary<string, object> ScanData { get; set; }

		/// <summary>
		/// Every tagged property follows the same pattern: the getter creates the model from
		/// ScanData through the setter when the field is null, so it never returns null. The
		/// attribute key, not the property name, is what Comparator reports and what keys the diff
		/// dictionaries.
		/// </summary>
		[SnapshotElement("Antivirus")]
		public AntivirusList Antiviruses
		{
			get
			{
				if (_antiviruses == null)
				{
					Antiviruses = new AntivirusList(ScanData);
				}
				return _antiviruses;
			}
			private set
			{
				_antiviruses = value;
			}
		}

		/// <summary>
		/// Unlike the other views, this setter is public, so callers can replace the cached Stats
		/// object directly.
		/// </summary>
		[SnapshotElement("Stats")]
		public StatList Stats
		{
			get
			{
				if (_stats == null)
				{
					Stats = new StatList(ScanData);
				}
				return _stats;
			}
			set
			{
				_stats = value;
			}
		}

		[SnapshotElement("Battery")]
		public BatteryList Batteries
		{
			get
			{
				if (_batteries == null)
				{
					Batteries = new BatteryList(ScanData);
				}
				return _batteries;
			}
			private set
			{
				_batteries = value;
			}
		}

		[SnapshotElement("DesktopMonitor")]
		public DesktopMonitorList DesktopMonitors
		{
			get
			{
				if (_desktopMonitors == null)
				{
					DesktopMonitors = new DesktopMonitorList(ScanData);
				}
				return _desktopMonitors;
			}
			private set
			{
				_desktopMonitors = value;
			}
		}

		[SnapshotElement("Hotfix")]
		public HotfixList Hotfixes
		{
			get
			{
				if (_hotfixes == null)
				{
					Hotfixes = new HotfixList(ScanData);
				}
				return _hotfixes;
			}
			private set
			{
				_hotfixes = value;
			}
		}

		[SnapshotElement("Keyboard")]
		public KeyboardList Keyboards
		{
			get
			{
				if (_keyboards == null)
				{
					Keyboards = new KeyboardList(ScanData);
				}
				return _keyboards;
			}
			private set
			{
				_keyboards = value;
			}
		}

		[SnapshotElement("LogicalDisk")]
		public LogicalDiskList LogicalDisks
		{
			get
			{
				if (_logicalDisks == null)
				{
					LogicalDisks = new LogicalDiskList(ScanData);
				}
				return _logicalDisks;
			}
			private set
			{
				_logicalDisks = value;
			}
		}

		/// <summary>
		/// The attribute key can differ from the property name (PhysicalMemory here, PNPEntity and
		/// DiskDrive below), and diff output uses the key.
		/// </summary>
		[SnapshotElement("PhysicalMemory")]
		public MemorySlotList MemorySlots
		{
			get
			{
				if (_memorySlots == null)
				{
					MemorySlots = new MemorySlotList(ScanData);
				}
				return _memorySlots;
			}
			private set
			{
				_memorySlots = value;
			}
		}

		[SnapshotElement("NetworkAdapterConfiguration")]
		public NetworkInterfaceList NetworkInterfaces
		{
			get
			{
				if (_networkInterfaces == null)
				{
					NetworkInterfaces = new NetworkInterfaceList(ScanData);
				}
				return _networkInterfaces;
			}
			private set
			{
				_networkInterfaces = value;
			}
		}

		[SnapshotElement("NetworkLoginProfile")]
		public NetworkUserList NetworkUsers
		{
			get
			{
				if (_networkUsers == null)
				{
					NetworkUsers = new NetworkUserList(ScanData);
				}
				return _networkUsers;
			}
			private set
			{
				_networkUsers = value;
			}
		}

		[SnapshotElement("NetworkUsageDetections")]
		public NetworkUsageDetectionList NetworkUsageDetections
		{
			get
			{
				if (_networkUsageDetections == null)
				{
					NetworkUsageDetections = new NetworkUsageDetectionList(ScanData);
				}
				return _networkUsageDetections;
			}
			private set
			{
				_networkUsageDetections = value;
			}
		}

		[SnapshotElement("OpenShare")]
		public OpenShareList OpenShares
		{
			get
			{
				if (_openShares == null)
				{
					OpenShares = new OpenShareList(ScanData);
				}
				return _openShares;
			}
			private set
			{
				_openShares = value;
			}
		}

		[SnapshotElement("PNPEntity")]
		public PeripheralDeviceList PeripheralDevices
		{
			get
			{
				if (_peripheralDevices == null)
				{
					PeripheralDevices = new PeripheralDeviceList(ScanData);
				}
				return _peripheralDevices;
			}
			private set
			{
				_peripheralDevices = value;
			}
		}

		[SnapshotElement("DiskDrive")]
		public PhysicalDiskList PhysicalDisks
		{
			get
			{
				if (_physicalDisks == null)
				{
					PhysicalDisks = new PhysicalDiskList(ScanData);
				}
				return _physicalDisks;
			}
			private set
			{
				_physicalDisks = value;
			}
		}

		[SnapshotElement("PhysicalMedia")]
		public PhysicalMediaList PhysicalMedias
		{
			get
			{
				if (_physicalMedias == null)
				{
					PhysicalMedias = new PhysicalMediaList(ScanData);
				}
				return _physicalMedias;
			}
			private set
			{
				_physicalMedias = value;
			}
		}

		[SnapshotElement("Printer")]
		public PrinterList Printers
		{
			get
			{
				if (_printers == null)
				{
					Printers = new PrinterList(ScanData);
				}
				return _printers;
			}
			private set
			{
				_printers = value;
			}
		}

		[SnapshotElement("Product")]
		public ProductList Products
		{
			get
			{
				if (_products == null)
				{
					Products = new ProductList(ScanData);
				}
				return _products;
			}
			private set
			{
				_products = value;
			}
		}

		[SnapshotElement("Service")]
		public ServiceList Services
		{
			get
			{
				if (_services == null)
				{
					Services = new ServiceList(ScanData);
				}
				return _services;
			}
			private set
			{
				_services = value;
			}
		}

		[SnapshotElement("Share")]
		public ShareList Shares
		{
			get
			{
				if (_shares == null)
				{
					Shares = new ShareList(ScanData);
				}
				return _shares;
			}
			private set
			{
				_shares = value;
			}
		}

		[SnapshotElement("Software")]
		public SoftwareList Softwares
		{
			get
			{
				if (_softwares == null)
				{
					Softwares = new SoftwareList(ScanData);
				}
				return _softwares;
			}
			private set
			{
				_softwares = value;
			}
		}

		[SnapshotElement("SoftwareLicenses")]
		public SoftwareLicenseList SoftwareLicenses
		{
			get
			{
				if (_softwareLicenses == null)
				{
					SoftwareLicenses = new SoftwareLicenseList(ScanData);
				}
				return _softwareLicenses;
			}
			private set
			{
				_softwareLicenses = value;
			}
		}

		[SnapshotElement("WindowsEvents")]
		public EventList Events
		{
			get
			{
				if (_events == null)
				{
					Events = new EventList(ScanData);
				}
				return _events;
			}
			private set
			{
				_events = value;
			}
		}

		/// <summary>
		/// Virtual, so a subclass can supply its own ComputerSystem; Comparator reads properties on
		/// the runtime type.
		/// </summary>
		[SnapshotElement("ComputerSystem")]
		public virtual ComputerSystem ComputerSystem
		{
			get
			{
				if (_computerSystem == null)
				{
					ComputerSystem = new ComputerSystem(ScanData);
				}
				return _computerSystem;
			}
			private set
			{
				_computerSystem = value;
			}
		}

		[SnapshotElement("Cpu")]
		public Cpu Cpu
		{
			get
			{
				if (_cpu == null)
				{
					Cpu = new Cpu(ScanData);
				}
				return _cpu;
			}
			private set
			{
				_cpu = value;
			}
		}

		[SnapshotElement("Minidumps")]
		public MiniDumps Minidumps
		{
			get
			{
				if (_minidumps == null)
				{
					Minidumps = new MiniDumps(ScanData);
				}
				return _minidumps;
			}
			private set
			{
				_minidumps = value;
			}
		}

		[SnapshotElement("OperatingSystem")]
		public OperatingSystem OperatingSystem
		{
			get
			{
				if (_operatingSystem == null)
				{
					OperatingSystem = new OperatingSystem(ScanData);
				}
				return _operatingSystem;
			}
			private set
			{
				_operatingSystem = value;
			}
		}

		[SnapshotElement("VideoController")]
		public VideoControllerList VideoControllers
		{
			get
			{
				if (_videoControllers == null)
				{
					VideoControllers = new VideoControllerList(ScanData);
				}
				return _videoControllers;
			}
			private set
			{
				_videoControllers = value;
			}
		}

		[SnapshotElement("Bios")]
		public Bios Bios
		{
			get
			{
				if (_bios == null)
				{
					Bios = new Bios(ScanData);
				}
				return _bios;
			}
			private set
			{
				_bios = value;
			}
		}

		[SnapshotElement("DeviceType")]
		public DeviceType DeviceType
		{
			get
			{
				if (_deviceType == null)
				{
					DeviceType = new DeviceType(ScanData);
				}
				return _deviceType;
			}
			private set
			{
				_deviceType = value;
			}
		}

		[SnapshotElement("ComputerSystemProduct")]
		public ComputerSystemProduct ComputerSystemProduct
		{
			get
			{
				if (_computerSystemProduct == null)
				{
					ComputerSystemProduct = new ComputerSystemProduct(ScanData);
				}
				return _computerSystemProduct;
			}
			private set
			{
				_computerSystemProduct = value;
			}
		}

		[SnapshotElement("SystemEnclosure")]
		public SystemEnclosure SystemEnclosure
		{
			get
			{
				if (_systemEnclosure == null)
				{
					SystemEnclosure = new SystemEnclosure(ScanData);
				}
				return _systemEnclosure;
			}
			private set
			{
				_systemEnclosure = value;
			}
		}

		/// <summary>
		/// Null on every snapshot not produced by FuseSnapshots.
		/// </summary>
		private List<Snapshot> _fusedSnapshots;

		/// <summary>
		/// Returns a new array on each call, or null when this snapshot was not fused.
		/// </summary>
		protected Snapshot[] FusedSnapshots => _fusedSnapshots?.ToArray();

		protected bool HasFusedSnapshots => _fusedSnapshots != null && _fusedSnapshots.Count > 0;

		/// <summary>
		/// The first non-null snapshot supplies the base data, and each later one overwrites it key
		/// by key, in argument order, so later sources win. A key already present is kept when the
		/// later value is null or an empty collection, but a new key is added even if its value is
		/// null. Example: A {Cpu: x, Printer: [p1]} then B {Printer: [], Bios: y} gives {Cpu: x,
		/// Printer: [p1], Bios: y}. With no non-null input the result is null.
		/// </summary>
		public static Snapshot FuseSnapshots(params Snapshot[] snaps)
		{
			IDictionary<string, object> fusedData = null;
			Snapshot fused;
			foreach (Snapshot source in snaps)
			{
				if (source == null)
				{
					continue;
				}
				if (fusedData == null)
				{
					// The base comes from DictionaryUtility.Clone of the first source's ScanData,
					// not the dictionary itself. The continue stops that source from being merged
					// into itself.
					fusedData = DictionaryUtility.Clone(source.ScanData);
					continue;
				}
				try
				{
					foreach (string key in source.ScanData.Keys)
					{
						if (fusedData.ContainsKey(key))
						{
							ICollection collection = source.ScanData[key] as ICollection;
							// This skip only applies to keys that are already in the fused data.
							if (source.ScanData[key] == null || (collection != null && collection.Count == 0))
							{
								continue;
							}
						}
						object value = source.ScanData[key];
						// Lists and dictionaries go through ListUtility or DictionaryUtility.Clone
						// before storing, with IList checked first. All other values are stored as
						// they are.
						object copy = (value != null && (value is IList || value is IDictionary)) ? ((value is IList) ? (object)ListUtility.Clone((IList)value) : (object)DictionaryUtility.Clone((IDictionary)value)) : value;
						DictionaryUtility.SetValue(fusedData, key, copy);
					}
				}
				catch (Exception exception)
				{
					// A failure stops the remaining keys of this source only. Keys already set
					// stay, and the next sources are still merged.
					TelemetryApi.Instance.SendException(exception);
					_logger.Error(exception, "Error occurred when fusing snapshots:");
				}
			}
			if (fusedData == null)
			{
				return null;
			}
			// The object initializer can set the private field because it runs inside Snapshot.
			fused = new Snapshot(fusedData, "fused")
			{
				_fusedSnapshots = new List<Snapshot>()
			};
			// Keeps every non-null source, the base one included, in argument order.
			foreach (Snapshot source in snaps)
			{
				if (source != null)
				{
					fused._fusedSnapshots.Add(source);
				}
			}
			return fused;
		}

		public Snapshot()
			: this(new Dictionary<string, object>(), null)
		{
		}

		public Snapshot(string scanType)
			: this(new Dictionary<string, object>(), scanType)
		{
		}

		/// <summary>
		/// A null data argument is replaced with an empty dictionary, so ScanData starts out
		/// non-null.
		/// </summary>
		public Snapshot(IDictionary<string, object> data, string scanType)
		{
			ScanData = ((data != null) ? data : new Dictionary<string, object>());
			ScanTime = DateTime.Now;
			Type = scanType;
			Identifier = Guid.NewGuid();
		}

		/// <summary>
		/// Only writes a file when the JSON has more than two characters. An empty ScanData
		/// serializes to "{}" and is skipped with an info message.
		/// </summary>
		public void LogSnapshot()
		{
			_logger.Info("Writing out scan results of {0} to a file...", Identifier);
			string json = ToJson();
			if (!string.IsNullOrEmpty(json) && json.Length > 2)
			{
				LogFile.DumpFileLog(json, "scan", GlobalStore.Instance.LogAllScans);
			}
			else
			{
				_logger.Info("Skipping this scan log since it's empty");
			}
		}

		/// <summary>
		/// The callback ignores the CompareState and asks the new value, when it implements
		/// IDiffable, for a diff against the old one. Values that are not IDiffable or return no
		/// diff add nothing. Each non-null Added, Removed or Updated entry is filed under the
		/// element key, and the three dictionaries become snapshots with an empty Type.
		/// SnapshotDiff receives them in the order old, this, updated, added, removed.
		/// </summary>
		public SnapshotDiff GetDiffSince(Snapshot oldSnapshot)
		{
			Dictionary<string, object> added = new Dictionary<string, object>();
			Dictionary<string, object> removed = new Dictionary<string, object>();
			Dictionary<string, object> updated = new Dictionary<string, object>();
			Action<string, object, object, CompareState> comparer = delegate(string name, object valNew, object valOld, CompareState type)
			{
				IDictionary<string, object> diff = (valNew as IDiffable)?.GetDiff(valOld as IDiffable);
				if (diff == null)
				{
					return;
				}
				if (diff.ContainsKey("Added") && diff["Added"] != null)
				{
					added.Add(name, diff["Added"]);
				}
				if (diff.ContainsKey("Removed") && diff["Removed"] != null)
				{
					removed.Add(name, diff["Removed"]);
				}
				if (diff.ContainsKey("Updated") && diff["Updated"] != null)
				{
					updated.Add(name, diff["Updated"]);
				}
			};
			Comparator(oldSnapshot, comparer);
			Snapshot addedSnapshot = new Snapshot(added, "");
			Snapshot removedSnapshot = new Snapshot(removed, "");
			Snapshot updatedSnapshot = new Snapshot(updated, "");
			return new SnapshotDiff(oldSnapshot, this, updatedSnapshot, addedSnapshot, removedSnapshot);
		}

		/// <summary>
		/// Wraps raw data in a temporary "temp" snapshot. Its views are built lazily from that data
		/// while Comparator reads them.
		/// </summary>
		public SnapshotDiff GetDiffSince(IDictionary<string, object> oldSnapshotData)
		{
			Snapshot oldSnapshot = new Snapshot(oldSnapshotData, "temp");
			return GetDiffSince(oldSnapshot);
		}

		/// <summary>
		/// Returns true only when every tagged element compares Equal. That result depends on each
		/// model class's own Equals. This is an overload taking Snapshot, not an override of
		/// object.Equals, so code calling object.Equals does not reach it.
		/// </summary>
		public bool Equals(Snapshot snap)
		{
			bool isEqual = true;
			Action<string, object, object, CompareState> comparer = delegate(string name, object thisVal, object otherVal, CompareState type)
			{
				isEqual = (isEqual && type.Equals(CompareState.Equal));
			};
			Comparator(snap, comparer);
			return isEqual;
		}

		/// <summary>
		/// Reading each tagged property triggers the lazy build on both snapshots. Because of the
		/// caching, the second GetValue calls return the same objects, and since the getters never
		/// return null, calling Equals on the new value cannot hit a null. PropertyInfo.GetValue
		/// and MethodInfo.Invoke require old to be an instance of each member's declaring type.
		/// Otherwise reflection throws, so old should match this snapshot's runtime type or derive
		/// from it.
		/// </summary>
		private void Comparator(Snapshot old, Action<string, object, object, CompareState> doCompare)
		{
			MethodInfo[] methods = GetType().GetMethods();
			foreach (PropertyInfo propertyInfo in GetType().GetProperties())
			{
				if (propertyInfo.GetCustomAttribute<SnapshotElement>() != null)
				{
					string key = propertyInfo.GetCustomAttribute<SnapshotElement>().Key;
					object newValue = propertyInfo.GetValue(this);
					object oldValue = propertyInfo.GetValue(old);
					CompareState type;
					if (!propertyInfo.GetValue(this).Equals(propertyInfo.GetValue(old)))
					{
						type = CompareState.Updated;
					}
					else
					{
						type = CompareState.Equal;
					}
					doCompare(key, newValue, oldValue, type);
				}
			}
			// Tagged methods are invoked with no arguments, so only parameterless methods fit.
			// Each one runs four times per comparison: two calls supply the values and two more
			// feed the Equals check.
			foreach (MethodInfo methodInfo in methods)
			{
				if (methodInfo.GetCustomAttribute<SnapshotElement>() != null)
				{
					string key = methodInfo.GetCustomAttribute<SnapshotElement>().Key;
					object newValue = methodInfo.Invoke(this, null);
					object oldValue = methodInfo.Invoke(old, null);
					CompareState type;
					if (!methodInfo.Invoke(this, null).Equals(methodInfo.Invoke(old, null)))
					{
						type = CompareState.Updated;
					}
					else
					{
						type = CompareState.Equal;
					}
					doCompare(key, newValue, oldValue, type);
				}
			}
		}

		/// <summary>
		/// Passes ScanData, the key path and the default to NestedDictionaryUtility.GetNestedValue,
		/// which produces the result.
		/// </summary>
		public object GetValue(string[] keys, object defaultValue = null)
		{
			return NestedDictionaryUtility.GetNestedValue(ScanData, keys, defaultValue);
		}

		/// <summary>
		/// Activator needs T to have a public constructor taking (IDictionary&lt;string,
		/// object&gt;, string), or it throws MissingMethodException. The new snapshot shares this
		/// ScanData instance but gets a null Type, a new Identifier and ScanTime, and empty view
		/// caches.
		/// </summary>
		public T Cast<T>() where T : Snapshot
		{
			return (T)Activator.CreateInstance(typeof(T), ScanData, null);
		}

		/// <summary>
		/// Serializes only ScanData. Cached views, Identifier, ScanTime and Type are not part of
		/// the output.
		/// </summary>
		public string ToJson()
		{
			return JsonConvert.SerializeObject(ScanData);
		}
	}
}
