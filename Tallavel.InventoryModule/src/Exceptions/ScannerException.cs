using System;

namespace Tallavel.InventoryModule.Exceptions
{
	/// <summary>
	/// Represents errors that occur related to parsing and validating scanner
	/// arguments.
	/// </summary>
	public class ScannerException : ApplicationException
	{
		/// <summary>
		/// Base of the scanner errors; catching it also catches both derived exceptions.
		/// </summary>
		public ScannerException() {  }
	}
}
