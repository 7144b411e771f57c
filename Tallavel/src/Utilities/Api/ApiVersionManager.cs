using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Tallavel.Utilities.Api
{
    /// <summary>
    /// Manages the translation from payloads of one version to another
    /// </summary>
    public static class ApiVersionManager
    {
        /// <summary>
        /// Public and mutable, so any caller can switch the version for the whole process.
        /// </summary>
        public static ApiVersionTypes CurrentVersion = ApiVersionTypes.V01Alpha;

        private static readonly Dictionary<ApiVersionTypes, string> _versionStrings = new Dictionary<ApiVersionTypes, string>() {
            { ApiVersionTypes.V01Alpha, "0.1a" },
            { ApiVersionTypes.V1, "1.0" },
            { ApiVersionTypes.VGeneric, "*" },
        };

        public static string GetContentType()
        {
            // The same media type is returned for every version.
            return "application/vnd.api+json";
        }

        /// <summary>
        /// Returns the string representation of this version
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string GetVersionString(this ApiVersionTypes version)
        {
            // Throws KeyNotFoundException for a version missing from the table.
            return _versionStrings[version];
        }
    }
}
