/*
 * Describes a module and maps to and from config.json. Version is stored as a string through
 * VersionConverter. Path, Properties and HasProperties are left out of JSON. The constructor
 * starts all three collections empty instead of null.
 */
using Newtonsoft.Json;
using Tallavel.Utilities.JSON.Converters;
using System;
using System.Collections.Generic;

namespace Tallavel.Modules
{
    public class ModuleMetaInfo
    {
        public string Author { get; set; }

        public IList<string> Dependencies { get; set; }

        public string Entry { get; set; }

        public string Name { get; set; }

        public Guid Guid { get; set; }

        /// <summary>
        /// Not serialized, so any value here must be set in code after loading.
        /// </summary>
        [JsonIgnore]
        public string Path { get; set; }

        public IList<string> Requires { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.VersionConverter))]
        public System.Version Version { get; set; }

        [JsonIgnore, JsonConverter(typeof(DictionaryConverter))]
        public Dictionary<string, Object> Properties { get; set; }

        [JsonIgnore]
        public bool HasProperties => Properties != null && Properties.Count > 0;

        public ModuleMetaInfo()
        {
            Dependencies = new List<string>();
            Requires = new List<string>();
            Properties = new Dictionary<string, object>();
        }

        public bool ContainsKey(string key)
        {
            // HasProperties is false for both a null and an empty dictionary, so a null Properties
            // set from outside returns false here rather than throwing.
            if (!HasProperties)
            {
                return false;
            }

            return Properties.ContainsKey(key);
        }
    }
}
