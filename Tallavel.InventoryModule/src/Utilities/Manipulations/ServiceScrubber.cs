/*
 * Strips underscore-plus-five-hex-digit sequences from every service name in a snapshot, changing
 * the entries in place.
 */
using NLog;
using Tallavel.InventoryModule.Storage.Snapshots;
using System;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations
{
    public static class ServiceScrubber
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches an underscore followed by five hex digits anywhere in the name, ignoring case.
        /// "Svc_ab12f" becomes "Svc", and "Svc_1a2b3c" becomes "Svcc" because the sixth character
        /// is kept.
        /// </summary>
        private static readonly Regex _pattern = new Regex(@"_([a-f0-9]{5})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Scrubs any customer information that could be in the services snapshot
        /// </summary>
        public static void ScrubServices(Snapshot snap)
        {
            _logger.Debug("Scrubbing service names...");

            foreach (var service in snap.Services.Entries)
            {
                // Every match in a name is removed, not only the last one.
                service.Name = _pattern.Replace(service.Name, String.Empty);
            }
            _logger.Debug("...finished scrubbing service names.");
        }
    }
}
