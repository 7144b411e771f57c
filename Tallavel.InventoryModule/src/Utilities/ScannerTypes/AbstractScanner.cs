namespace Tallavel.InventoryModule.Utilities.ScannerTypes
{
    using System.Collections.Generic;

    /// <summary>
    /// Offers a way to easily contruct the monitor arguments needed, and allows custom scanners to be build with ease.
    /// </summary>
    public abstract class AbstractScanner
    {
        /// <summary>
        /// Runs the monitor script, with <paramref name="arguments"/> as the PowerShell parameters.
        /// </summary>
        /// <param name="script">The path to the script.</param>
        /// <param name="arguments">A dictionary with arguments and their args.</param>
        /// <returns>A dictionary of all the gathered data.</returns>
        public abstract IDictionary<string, object> Run(string script, IDictionary<string, object> arguments);

        /// <summary>
        /// Constructs a monitor inventory scan arguments.
        /// </summary>
        /// <param name="scanTypes">What to move out of the monitor.</param>
        /// <returns>Monitor arguments in the form of a dictionary.</returns>
        public abstract IDictionary<string, object> ConstructInventoryScanArguments(InventoryCategory scanTypes);

        /// <summary>
        /// Constructs a monitor event scan arguments.
        /// </summary>
        /// <param name="hours">Collects events older than specified hour.</param>
        /// <param name="limit">Collects <paramref name="limit"/> events.</param>
        /// <param name="types">Types of events to process, can be multiple given a format, eg. "Error, Success, Warning".</param>
        /// <param name="id">Ids of events to process.</param>
        /// <param name="include">Determines weather to include or exclude the specified events ids.</param>
        /// <returns>Monitor arguments in the form of a dictionary.</returns>
        public abstract IDictionary<string, object> ConstructEventScanArguments(int hours = 0, int limit = 0, string types = "", int[] id = null, bool include = false);
    }
}
