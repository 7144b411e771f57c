/*
 * Four comparison outcomes; Equal is the default zero value.
 */
namespace Tallavel.InventoryModule.Storage.Snapshots
{
	public enum CompareState
	{
		Equal,
		Updated,
		Added,
		Removed
	}
}
