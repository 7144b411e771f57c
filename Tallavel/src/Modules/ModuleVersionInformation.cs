/*
 * Records the OS, URL and version of one module release. ToString gives text such as "windows,
 * version 1.2.3".
 */
using Newtonsoft.Json;
using Tallavel.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Modules
{
    [ExcludeFromCodeCoverage]
    public class ModuleVersionInformation
    {
        public string OperatingSystem { get; set; }
        public string Url { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.VersionConverter))]
        public System.Version Version { get; set; }

        [JsonIgnore]
        public bool HasVersion => Version != null && Version != SafeValue.VersionZero;

        public ModuleVersionInformation(string operatingSystem, string url, System.Version version)
        {
            OperatingSystem = operatingSystem;
            Url = url;
            Version = version;
        }

        public override string ToString()
        {
            return $"{OperatingSystem}, version {Version}";
        }
    }
}
