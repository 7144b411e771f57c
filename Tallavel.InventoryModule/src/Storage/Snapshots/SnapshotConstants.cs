/*
 * String keys whose text matches the Added, Updated, Removed CompareState names.
 */
namespace Tallavel.InventoryModule.Storage.Snapshots
{
	public static class SnapshotConstants
	{
		public const string ADD_KEY = "Added";
		public const string UPDATE_KEY = "Updated";
		public const string REMOVE_KEY = "Removed";
	}
}
