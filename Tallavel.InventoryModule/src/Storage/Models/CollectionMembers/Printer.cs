/*
 * Typed printer entry over the inherited snapshot store. The string, nullable int and nullable
 * bool properties each read and write one key, and that key matches their SnapshotField attribute.
 * Id derives an integer identity from the printer name.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	public class Printer : SnapshotEntry
	{
		/// <summary>
		/// Hands the data-model dictionary and path straight to the SnapshotEntry constructor and
		/// adds no handling of its own.
		/// </summary>
		public Printer(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path) { }

		public Printer() { }

		[SnapshotField("Default")]
		public bool? Default {
			get { return GetSnapshotBoolValue("Default"); }
			set { SetSnapshotValue(value, "Default"); }
		}

		[SnapshotField("DeviceID")]
		public string DeviceId {
			get { return GetSnapshotStringValue("DeviceID"); }
			set { SetSnapshotValue(value, "DeviceID"); }
		}

		[SnapshotField("HorizontalResolution")]
		public int? HorizontalResolution {
			get { return GetSnapshotIntValue("HorizontalResolution"); }
			set { SetSnapshotValue(value, "HorizontalResolution"); }
		}

		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("Name"); }
			set { SetSnapshotValue(value, "Name"); }
		}

		[SnapshotField("PrintProcessor")]
		public string PrintProcessor {
			get { return GetSnapshotStringValue("PrintProcessor"); }
			set { SetSnapshotValue(value, "PrintProcessor"); }
		}

		[SnapshotField("VerticalResolution")]
		public int? VerticalResolution {
			get { return GetSnapshotIntValue("VerticalResolution"); }
			set { SetSnapshotValue(value, "VerticalResolution"); }
		}

		/// <summary>
		/// Name must be non-null here, because calling GetHashCode on a null string throws; two
		/// printers with the same name get the same Id.
		/// </summary>
		public int Id() {
			return Name.GetHashCode();
		}
	}
}
