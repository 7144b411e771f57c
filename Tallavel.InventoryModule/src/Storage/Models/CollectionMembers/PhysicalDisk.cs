using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	/// <summary>
	/// Represents a mass storage device (such as a disk drive or CD-ROM
	/// drive).
	/// </summary>
	public class PhysicalDisk : SnapshotEntry
	{
		[SnapshotField("DeviceID")]
		public string DeviceId {
			get { return GetSnapshotStringValue("DeviceID"); }
			set { SetSnapshotValue(value, "DeviceID"); }
		}

		/// <summary>
		/// Firmware revision for the physical media in the drive.
		/// </summary>
		[SnapshotField("FirmwareRevision")]
		public string FirmwareRevision {
			get { return GetSnapshotStringValue("FirmwareRevision"); }
			set { SetSnapshotValue(value, "FirmwareRevision"); }
		}

		/// <summary>
		/// Id is derived from this value, so it should be set before Id is used.
		/// </summary>
		[SnapshotField("Index")]
		public int? Index {
			get { return GetSnapshotIntValue("Index"); }
			set { SetSnapshotValue(value, "Index"); }
		}

		/// <summary>
		/// Storage interface used to connect the drive to the computer
		/// (values include IDE and SCSI).
		/// </summary>
		[SnapshotField("InterfaceType")]
		public string InterfaceType {
			get { return GetSnapshotStringValue("InterfaceType"); }
			set { SetSnapshotValue(value, "InterfaceType"); }
		}

		/// <summary>
		/// Name of the company that produced the device.
		/// </summary>
		[SnapshotField("Manufacturer")]
		public string Manufacturer {
			get { return GetSnapshotStringValue("Manufacturer"); }
			set { SetSnapshotValue(value, "Manufacturer"); }
		}

		/// <summary>
		/// Product model number of the device.
		/// </summary>
		[SnapshotField("Model")]
		public string Model {
			get { return GetSnapshotStringValue("Model"); }
			set { SetSnapshotValue(value, "Model"); }
		}

		/// <summary>
		/// Label by which the object is known.
		/// </summary>
		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("Name"); }
			set { SetSnapshotValue(value, "Name"); }
		}

		/// <summary>
		/// Size of the disk drive. It is calculated by multiplying the total
		/// number of cylinders, tracks in each cylinder, sectors in each
		/// track, and bytes in each sector.
		/// </summary>
		[SnapshotField("Size")]
		public ulong? Size {
			// Read as ulong so byte counts above long.MaxValue still fit.
			get { return GetSnapshotULongValue("Size"); }
			set { SetSnapshotValue(value, "Size"); }
		}

		/// <summary>
		/// Manufacturer's serial number for the volume.
		/// </summary>
		[SnapshotField("SerialNumber")]
		public string SerialNumber {
			get { return GetSnapshotStringValue("SerialNumber"); }
			set { SetSnapshotValue(value, "SerialNumber"); }
		}

		/// <summary>
		/// If True, the Self-Monitoring and Reporting Technology (SMART) feature
		/// is enabled for the physical disk.
		/// </summary>
		[SnapshotField("SmartEnabled")]
		public bool? SmartEnabled {
			get { return GetSnapshotBoolValue("SmartEnabled"); }
			set { SetSnapshotValue(value, "SmartEnabled"); }
		}

		/// <summary>
		/// If True, a failure is predicted by the Self-Monitoring and Reporting
		/// Technology (SMART) feature for the physical disk.
		/// </summary>
		[SnapshotField("SmartFailurePredicted")]
		public bool? SmartFailurePredicted {
			get { return GetSnapshotBoolValue("SmartFailurePredicted"); }
			set { SetSnapshotValue(value, "SmartFailurePredicted"); }
		}

		/// <summary>
		/// Value that represents the reason a failure is predicted on the
		/// disk. If a failure has not been predicted, this value is zero.
		/// Otherwise, this value is one of the following values:
		///  (0)	No prediction available.
		///  (1)	Disk reports read error rate is too high.
		///  (2)	Disk reports spin up time is too high.
		///  (3)	Disk reports spin up retry count is too high.
		///  (4)	Disk reports calibration retry rate is too high.
		///  (5)	Disk reports that high fly writes are too high.
		///  (6)	Disk reports read bit error rate is too high.
		///  (7)	Illegal configuration. The disk is not present and the event
		///  was raised.
		///  (8)	Medium error threshold exceeded. Using this disk is not
		///  recommended.
		///  (255)	Prediction threshold of failure exceeded.
		/// </summary>
		[SnapshotField("SmartFailurePredictionReason")]
		public int? SmartFailurePredictionReason {
			// The property is nullable, so an unknown reason stays distinct from the 0 code.
			get { return GetSnapshotIntValue("SmartFailurePredictionReason"); }
			set { SetSnapshotValue(value, "SmartFailurePredictionReason"); }
		}

		[SnapshotField("Status")]
		public string Status {
			get { return GetSnapshotStringValue("Status"); }
			set { SetSnapshotValue(value, "Status"); }
		}

		/// <summary>
		/// Size of the disk not yet formatted into logical partitions. Because
		/// this property is not always accurate, applications that require the
		/// actual unformatted space on the disk should calculate that value.
		/// </summary>
		[SnapshotField("UnpartitionedSpace")]
		public ulong? UnpartitionedSpace {
			get { return GetSnapshotULongValue("UnpartitionedSpace"); }
			set { SetSnapshotValue(value, "UnpartitionedSpace"); }
		}

		/// <summary>
		/// The key keeps the upper-case "PNPDeviceID" spelling even though the property name is
		/// PnpDeviceId.
		/// </summary>
		[SnapshotField("PNPDeviceID")]
		public string PnpDeviceId {
			get { return GetSnapshotStringValue("PNPDeviceID"); }
			set { SetSnapshotValue(value, "PNPDeviceID"); }
		}

		/// <summary>
		/// Nullable int hashing returns the value itself, so Id equals Index. For example, Index 3
		/// gives Id 3. A null Index gives 0, which is the same Id as disk 0.
		/// </summary>
		public int Id() {
			return Index.GetHashCode();
		}
	}
}
