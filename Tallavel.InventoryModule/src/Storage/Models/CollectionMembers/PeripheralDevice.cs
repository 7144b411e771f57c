/*
 * Typed view over a peripheral-device snapshot entry. Each string property reads and writes the
 * inherited snapshot value under one key, the same text as in its SnapshotField attribute.
 * Renaming a key means changing the attribute and both accessor literals together.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	public class PeripheralDevice : SnapshotEntry
	{
		[SnapshotField("Caption")]
		public string Caption {
			get { return GetSnapshotStringValue("Caption"); }
			set { SetSnapshotValue(value, "Caption"); }
		}

		[SnapshotField("Description")]
		public string Description {
			get { return GetSnapshotStringValue("Description"); }
			set { SetSnapshotValue(value, "Description"); }
		}

		/// <summary>
		/// The stored key is spelled "DeviceID" while the property is DeviceId, so the accessors
		/// use the key spelling, not the property name.
		/// </summary>
		[SnapshotField("DeviceID")]
		public string DeviceId {
			get { return GetSnapshotStringValue("DeviceID"); }
			set { SetSnapshotValue(value, "DeviceID"); }
		}

		[SnapshotField("Manufacturer")]
		public string Manufacturer {
			get { return GetSnapshotStringValue("Manufacturer"); }
			set { SetSnapshotValue(value, "Manufacturer"); }
		}

		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("Name"); }
			set { SetSnapshotValue(value, "Name"); }
		}

		[SnapshotField("Status")]
		public string Status {
			get { return GetSnapshotStringValue("Status"); }
			set { SetSnapshotValue(value, "Status"); }
		}

		[SnapshotField("Service")]
		public string Service {
			get { return GetSnapshotStringValue("Service"); }
			set { SetSnapshotValue(value, "Service"); }
		}
	}
}
