/*
 * Scans each subfolder of a modules root for a config.json file. Each config found is parsed and
 * cached in a static dictionary keyed by the folder's name. Later calls return the cache unchanged
 * unless reload is true or the cache is empty.
 */
using NLog;
using Tallavel.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallavel.Modules
{
    public class ModuleConfigurationManager
    {
        public static IDictionary<String, ModuleMetaInfo> Configurations { get; set; }

        static ModuleConfigurationManager()
        {
            Configurations = new Dictionary<String, ModuleMetaInfo>();
        }
        
        public static IDictionary<String, ModuleMetaInfo> LoadConfigurations(string moduleRoot, bool reload = false)
        {
            // An empty cache is always rescanned, so a root with no modules is scanned again on
            // every call.
            if (Configurations.Count > 0 && !reload)
            {
                return Configurations;
            }

            // The cache is cleared before the directory check, so reloading a missing root leaves
            // it empty.
            Configurations.Clear();
            string fullPath = IoUtility.PathToAbsolute(moduleRoot);

            if (!Directory.Exists(fullPath))
            {
                return Configurations;
            }

            string[] modulesList = Directory.GetDirectories(fullPath);

            foreach (String moduleDirectory in modulesList)
            {
                string fullModulePath = Path.Combine(moduleDirectory, "config.json");

                if (File.Exists(fullModulePath))
                {
                    // For example, a folder path ending in "\alpha" gives the key "alpha". If the
                    // last segment is empty, the whole path is used as the key.
                    string moduleName = moduleDirectory.Split(new[] { '\\', '/' }).LastOrDefault();

                    if(String.IsNullOrEmpty(moduleName))
                    {
                        moduleName = moduleDirectory;
                    }

                    Configurations.Add(moduleName, LoadableModule.LoadConfiguration(fullModulePath));
                }
            }

            return Configurations;
        }
    }
}
