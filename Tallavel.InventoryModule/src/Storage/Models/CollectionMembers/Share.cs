using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	/// <summary>
	/// Object representing a shared resource on a Win32 system.
	/// </summary>
	public class Share : SnapshotEntry
	{
		/// <summary>
		/// Takes the backing dictionary and key path, and hands both to SnapshotEntry unchanged.
		/// </summary>
		public Share(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path) { }

		public Share() { }

		/// <summary>
		/// A short description of the object.
		/// </summary>
		[SnapshotField("Caption")]
		public string Caption {
			get { return GetSnapshotStringValue("Caption"); }
			set { SetSnapshotValue(value, "Caption"); }
		}

		/// <summary>
		/// Alias for the shared resource. It is similar to the Caption property.
		/// </summary>
		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("Name"); }
			set { SetSnapshotValue(value, "Name"); }
		}

		/// <summary>
		/// Local path of the shared resource.
		/// </summary>
		[SnapshotField("Path")]
		public string Path {
			get { return GetSnapshotStringValue("Path"); }
			set { SetSnapshotValue(value, "Path"); }
		}

		[SnapshotField("Status")]
		public string Status {
			get { return GetSnapshotStringValue("Status"); }
			set { SetSnapshotValue(value, "Status"); }
		}

		/// <summary>
		/// Kept as the raw numeric code read through the long accessor; no mapping to names is done
		/// here.
		/// </summary>
		[SnapshotField("Type")]
		public long? Type {
			get { return GetSnapshotLongValue("Type"); }
			set { SetSnapshotValue(value, "Type"); }
		}
	}
}
