/*
 * Scan lifecycle states; Cancelled is the default zero value, not Initialized.
 */
namespace Tallavel.InventoryModule.Utilities
{
	public enum ScanStatus
	{
		Cancelled,
		Completed,
		Initialized,
		Paused,
		Running
	}
}
