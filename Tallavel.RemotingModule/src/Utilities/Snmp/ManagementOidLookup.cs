/*
 * Loads a table from enterprise number to manufacturer name once, when the type is first used. The
 * table comes from a JSON object embedded in the assembly as the resource
 * "Tallavel.RemotingModule.resources.oids.txt". An IOException while reading it is sent to
 * telemetry and logged, leaving the table empty. Lookup then returns null for every key.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NLog;
using Newtonsoft.Json;
using Tallavel.Utilities;

namespace Tallavel.RemotingModule.Utilities.Snmp {
    public class ManagementOidLookup {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public static readonly IDictionary<string, string> ManagementOids;

        static ManagementOidLookup() {
            IDictionary<string, string> dict = new Dictionary<string, string>();
            try {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tallavel.RemotingModule.resources.oids.txt")) {
                    dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(IoUtility.StreamReadString(stream));
                }
            } catch (IOException ex) {
                Tallavel.Utilities.Api.TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Erorr while reading in the list of management OIDs");
            }

            // Assigned after the try block, so the field holds either the loaded map or the empty
            // fallback.
            ManagementOids = dict;
        }

        public static string Lookup(string oid) {
            if (string.IsNullOrEmpty(oid)) {
                return null;
            }

            // Exact, case-sensitive key match; missing keys give null rather than throwing.
            return !ManagementOids.ContainsKey(oid) ? null : ManagementOids[oid];
        }
    }
}
