using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.Modules
{
    /// <summary>
    /// Common base class for every 9.x Agent related module, so that each module
    /// is loaded the same way, and has a fixed method of loading config information if available
    /// </summary>
    public abstract class LoadableModule
    {
        #region Static Methods

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loads a json configuration file with backoff, by default will wait at most, 1 second
        /// </summary>
        /// <param name="path"></param>
        public static ModuleMetaInfo LoadConfiguration(string path)
        {
            // Makes up to 5 attempts, sleeping ConcurrencyUtility.SleepDuration after each
            // IOException; the fifth IOException goes to the caller. Other exceptions, such as bad
            // JSON, go straight to the caller.
            int retry = 0;
            while (retry < 5)
            {
                try
                {
                    ModuleMetaInfo config = JsonConvert.DeserializeObject<ModuleMetaInfo>(IoUtility.FileReadAllText(path));
                    config.Path = path.Replace("config.json", "");
                    _logger.Debug("Loaded configuration at {0} successfully", path);
                    return config;
                }
                catch (IOException ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    if (retry >= 4)
                    {
                        throw;
                    }
                    _logger.Error(ex, "Error Loading configuration at {0}", path);
                }
                retry++;
                Thread.Sleep(ConcurrencyUtility.SleepDuration);
            }
            return null;
        }

        #endregion

        #region Properties

        public ModuleMetaInfo Configuration { get; set; }

        public string ConfigPath { get; set; }

        public virtual Guid Guid { get; set; }

        public bool IsLoaded { get; protected set; }
        public virtual string Name { get; set; }

        public string RootPath { get; set; }
        public bool Unloaded { get; protected set; }

        #endregion

        #region Methods

        /// <summary>
        /// Overrides that do not call the base leave IsLoaded false.
        /// </summary>
        public virtual void Load()
        {
            IsLoaded = true;
        }

        /// <summary>
        /// Unloaded lets StopModules skip modules that were already unloaded.
        /// </summary>
        public virtual void Unload()
        {
            IsLoaded = false;
            Unloaded = true;
        }

        /// <summary>
        /// Calls the virtual Unload, so an override of Unload runs during uninstall too.
        /// </summary>
        public virtual void Uninstall()
        {
            Unload();
        }
        #endregion
    }
}
