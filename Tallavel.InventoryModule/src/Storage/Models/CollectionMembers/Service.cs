/*
 * Typed service entry whose five string properties each read and write one snapshot key, and that
 * key matches their SnapshotField attribute. Id is derived from Name alone.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
	public class Service : SnapshotEntry
	{
		public Service(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path) { }

		public Service() { }

		[SnapshotField("Description")]
		public string Description {
			get { return GetSnapshotStringValue("Description"); }
			set { SetSnapshotValue(value, "Description"); }
		}

		[SnapshotField("Name")]
		public string Name {
			get { return GetSnapshotStringValue("Name"); }
			set { SetSnapshotValue(value, "Name"); }
		}

		[SnapshotField("StartMode")]
		public string StartMode {
			get { return GetSnapshotStringValue("StartMode"); }
			set { SetSnapshotValue(value, "StartMode"); }
		}

		[SnapshotField("State")]
		public string State {
			get { return GetSnapshotStringValue("State"); }
			set { SetSnapshotValue(value, "State"); }
		}

		[SnapshotField("Status")]
		public string Status {
			get { return GetSnapshotStringValue("Status"); }
			set { SetSnapshotValue(value, "Status"); }
		}

		/// <summary>
		/// Identity depends only on Name, so Name must be set first; a null Name throws when
		/// GetHashCode is called.
		/// </summary>
		public int Id() {
			return Name.GetHashCode();
		}
	}
}
