using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Devices
{
    /// <summary>
    ///     Static class to lookup Mac manufacturer information
    /// </summary>
    public static class MacLookup
    {
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keys are matched exactly against the normalised prefix built in Lookup, so file keys
        /// must be uppercase and colon-separated.
        /// </summary>
        public static readonly IDictionary<String, String> Macs;

        /// <summary>
        ///     Statically construct the mac list
        /// </summary>
        static MacLookup()
        {
            // Build list of known macs
            IDictionary<String, String> macs = new Dictionary<String, String>();
            // Each line is split on a tab into prefix and name, and trailing commas are trimmed
            // from the name. A later line with the same prefix overwrites an earlier one.
            try
            {
                using (var manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tallavel.macs.txt"))
                {
                    using (var sr = new StreamReader(manifestResourceStream))
                    {
                        var line = sr.ReadLine();
                        while (line != null)
                        {
                            var split = line.Split('\t');
                            macs[split[0]] = split[1].TrimEnd(',');

                            line = sr.ReadLine();
                        }
                    }
                }
            }
            catch (IOException e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "Error while reading in the list of mac addresses");
            }

            // This is assigned even after an IOException, leaving the entries read so far. Lookups
            // then return null rather than throwing.
            Macs = macs;
        }

        /// <summary>
        ///     Lookup the manufacturer for a given mac address
        /// </summary>
        /// <param name="mac">MAC Address to lookup (Does not need to be valid)</param>
        /// <returns>Manufacturer or null if not found</returns>
        public static String Lookup(String mac)
        {
            // Anything shorter than a full three-byte prefix gives null.
            if (String.IsNullOrEmpty(mac) || mac.Length < 8) return null;

            // We only want the beginning to look up, coming out like 00:21:00:11:22:33 or 00-21-00-11-22-33 becomes 00:21:00
            var norm = mac.Substring(0, 8);
            // Uppercasing and replacing '-' make "0a-1b-2c" and "0A:1B:2C" hit the same key.
            norm = norm.Replace('-', ':').ToUpper();

            return Macs.ContainsKey(norm) ? Macs[norm] : null;
        }
    }
}
