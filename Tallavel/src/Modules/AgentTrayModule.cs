using System;
using System.IO;
using Newtonsoft.Json;
using NLog;
using Tallavel.Storage;

namespace Tallavel.Modules
{
    /// <summary>
    /// Common base class for every 9.x Agent related module, so that each module
    /// is loaded the same way, and has a fixed method of loading config information if available
    /// </summary>
    public abstract class AgentTrayModule : LoadableModule
    {
        #region Private Members

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Static Methods

        /// <summary>
        /// Loads a json configuration file
        /// </summary>
        /// <param name="path"></param>
        public static ModuleMetaInfo LoadConfiguration(string path)
        {
            // Reads once, with no retry; IO and JSON errors go to the caller.
            ModuleMetaInfo config;
            using (StreamReader sr = new StreamReader(path))
            {
                string configJSON = sr.ReadToEnd();
                config = JsonConvert.DeserializeObject<ModuleMetaInfo>(configJSON);
                // Strips the file name but keeps the trailing separator: "m\a\config.json" becomes
                // "m\a\".
                config.Path = path.Replace("config.json", "");
                _logger.Debug("Loaded configuration at {0} successfully", path);
            }
            return config;
        }

        public static GlobalStore ReadGlobalStore()
        {
            // "." is the process working directory, not the module root.
            return GlobalStore.Load(".", "config.json");
        }

        #endregion

        #region Constructors

        protected AgentTrayModule(string path, ModuleMetaInfo config)
        {
            RootPath = path;
            ConfigPath = Path.Combine(RootPath, "config.json");
            // With no config passed in, the module reads config.json from its own root.
            if (config == null)
            {
                Configuration = LoadConfiguration(ConfigPath);
            }
            else
            {
                Configuration = config;
            }
            // When the module reports an empty Guid, a fresh one is written into Configuration, so
            // each such construction gets a new value.
            if (Guid == Guid.Empty)
            {
                Configuration.Guid = Guid.NewGuid();
            }
        }

        #endregion
    }
}
