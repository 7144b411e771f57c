namespace Tallavel.InventoryModule.Exceptions
{
	/// <summary>
	/// Indicates that arguments passed to the scanner were invalid.
	/// </summary>
	public class ScannerInvalidArgumentsException : ScannerException
	{
		/// <summary>
		/// Takes no message, so callers tell this error apart by type alone.
		/// </summary>
		public ScannerInvalidArgumentsException() {  }
	}
}
