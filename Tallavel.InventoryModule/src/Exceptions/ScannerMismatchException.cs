namespace Tallavel.InventoryModule.Exceptions
{
	/// <summary>
	/// Indicates that the scanner app version on the system is mismatched with
	/// what is expected.
	/// </summary>
	public class ScannerMismatchException : ScannerException
	{
		/// <summary>
		/// Takes no message, so callers tell this error apart by type alone.
		/// </summary>
		public ScannerMismatchException() {  }
	}
}
