/*
 * Typed video-controller entry over the inherited snapshot store. It has only the implicit
 * parameterless constructor. DriverDate is parsed with one fixed timestamp layout, and Id comes
 * from Name.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	public class VideoController : SnapshotEntry
	{
		/// <summary>
		/// Name must be set, since a null Name throws here.
		/// </summary>
		public int Id() {
			return Name.GetHashCode();
		}

		/// <summary>
		/// This key is "DeviceId" in mixed case, unlike the "DeviceID" key used by the other entry
		/// classes here.
		/// </summary>
		[SnapshotField("DeviceId")]
		public string DeviceId {
			get {
				return GetSnapshotStringValue("DeviceId");
			}
			set {
				SetSnapshotValue(value, "DeviceId");
			}
		}

		[SnapshotField("DriverDate")]
		public DateTime? DriverDate {
			get {
				// Layout is fourteen digits of date and time, a dot, six fractional-second digits,
				// then a zzz offset such as +01:00.
				return GetSnapshotDateTimeValue(new string[]{ "yyyyMMddHHmmss.ffffffzzz" }, "DriverDate");
			}
			set {
				SetSnapshotValue(value, "DriverDate");
			}
		}

		[SnapshotField("DriverVersion")]
		public string DriverVersion {
			get {
				return GetSnapshotStringValue("DriverVersion");
			}
			set {
				SetSnapshotValue(value, "DriverVersion");
			}
		}

		[SnapshotField("InstalledDisplayDrivers")]
		public string InstalledDisplayDrivers {
			get {
				return GetSnapshotStringValue("InstalledDisplayDrivers");
			}
			set {
				SetSnapshotValue(value, "InstalledDisplayDrivers");
			}
		}

		[SnapshotField("Name")]
		public string Name {
			get {
				return GetSnapshotStringValue("Name");
			}
			set {
				SetSnapshotValue(value, "Name");
			}
		}

		[SnapshotField("VideoProcessor")]
		public string VideoProcessor {
			get {
				return GetSnapshotStringValue("VideoProcessor");
			}
			set {
				SetSnapshotValue(value, "VideoProcessor");
			}
		}
	}
}
