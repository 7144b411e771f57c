/*
 * Typed installed-software entry over the inherited snapshot store. Most properties map one-to-one
 * onto same-named keys. InstallDate is parsed with the two formats below, and Name is stored under
 * a different key from its attribute. Id prefers DisplayName and falls back to Name.
 */
using Tallavel.InventoryModule.Utilities;
using System;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	public class Software : SnapshotEntry
	{
		private const string TO_STRING_FORMAT = "yyyy-MM-dd";
		private const string POWERSHELL_STRING_FORMAT = "yyyyMMdd";

		/// <summary>
		/// Both accepted InstallDate layouts, dashed and unseparated eight-digit, are passed
		/// together to the date helper on every read.
		/// </summary>
		private string[] DateTimeFormats
				= { TO_STRING_FORMAT, POWERSHELL_STRING_FORMAT };

		public Software(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path) { }

		public Software() { }

		[SnapshotField("DisplayName")]
		public string DisplayName {
			get { return GetSnapshotStringValue("DisplayName"); }
			set { SetSnapshotValue(value, "DisplayName"); }
		}

		[SnapshotField("DisplayVersion")]
		public string DisplayVersion {
			get { return GetSnapshotStringValue("DisplayVersion"); }
			set { SetSnapshotValue(value, "DisplayVersion"); }
		}

		[SnapshotField("InstallDate")]
		public DateTime? InstallDate {
			get { return GetSnapshotDateTimeValue(DateTimeFormats, "InstallDate"); }
			set { SetSnapshotValue(value, "InstallDate"); }
		}

		[SnapshotField("InstallLocation")]
		public string InstallLocation {
			get { return GetSnapshotStringValue("InstallLocation"); }
			set { SetSnapshotValue(value, "InstallLocation"); }
		}

		[SnapshotField("MajorVersion")]
		public int? MajorVersion {
			get { return GetSnapshotIntValue("MajorVersion"); }
			set { SetSnapshotValue(value, "MajorVersion"); }
		}

		[SnapshotField("MinorVersion")]
		public int? MinorVersion {
			get { return GetSnapshotIntValue("MinorVersion"); }
			set { SetSnapshotValue(value, "MinorVersion"); }
		}

		/// <summary>
		/// The attribute says "Name" but both accessors use the "PSChildName" key, so a value set
		/// here is only found under PSChildName.
		/// </summary>
		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("PSChildName"); }
			set { SetSnapshotValue(value, "PSChildName"); }
		}

		[SnapshotField("ProductKey")]
		public string ProductKey {
			get { return GetSnapshotStringValue("ProductKey"); }
			set { SetSnapshotValue(value, "ProductKey"); }
		}

		[SnapshotField("Publisher")]
		public string Publisher {
			get { return GetSnapshotStringValue("Publisher"); }
			set { SetSnapshotValue(value, "Publisher"); }
		}

		[SnapshotField("UninstallString")]
		public string UninstallString {
			get { return GetSnapshotStringValue("UninstallString"); }
			set { SetSnapshotValue(value, "UninstallString"); }
		}

		[SnapshotField("Source")]
		public string Source {
			get { return GetSnapshotStringValue("Source"); }
			set { SetSnapshotValue(value, "Source"); }
		}

		/// <summary>
		/// An empty DisplayName is not null, so it is still used instead of Name. If both are null,
		/// GetHashCode throws.
		/// </summary>
		public int Id() {
			return (DisplayName ?? Name).GetHashCode();
		}
	}
}
