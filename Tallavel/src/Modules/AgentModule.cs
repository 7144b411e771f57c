/*
 * Base class for modules whose settings live in a config.json under their root folder. The
 * constructor either takes a given config or loads one from that file, then gives it a new Guid if
 * its Guid is empty. Name and Guid read and write straight through to the config.
 * SaveConfiguration writes the config back as JSON and reports failure by returning false, not by
 * throwing. SyncVersionInformation saves only when the caller's assembly file version differs from
 * the stored one.
 */
using NLog;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Tallavel.Modules
{
    public abstract class AgentModule : LoadableModule
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each random byte picks one of the 62 characters by byte % 62, so the result has exactly
        /// keyLength characters; for example, byte 200 gives 200 % 62 = 14, which is 'o'. A
        /// keyLength of 0 gives an empty string.
        /// </summary>
        public static String GenerateSecureKey(int keyLength)
        {
            string availableChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            int numberOfValidChars = availableChars.Length;
            var cryptoProvider = new RNGCryptoServiceProvider();
            var randomBytes = new byte[keyLength];
            var stringBuilder = new StringBuilder();

            cryptoProvider.GetBytes(randomBytes);

            foreach (var item in randomBytes)
            {
                stringBuilder.Append(availableChars[item % numberOfValidChars]);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// StreamWriter(path) creates or truncates the file. On any exception this sends telemetry,
        /// logs the path and returns false. Path and Properties are marked JsonIgnore, so they are
        /// not written.
        /// </summary>
        public static Boolean SaveConfiguration(string path, ModuleMetaInfo config)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(path))
                {
                    writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(config));
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred while trying to save the configuration to {0}", path);
                return false;
            }

            return true;
        }

        public override String Name { get { return Configuration.Name; } set { Configuration.Name = value; } }
        public override Guid Guid { get { return Configuration.Guid; } set { Configuration.Guid = value; } }

        /// <summary>
        /// Passing a null config makes the main constructor load it from config.json.
        /// </summary>
        protected AgentModule(string path)
            : this (path, null)
        {

        }

        protected AgentModule(string path, ModuleMetaInfo config)
        {
            this.RootPath = path;
            // ConfigPath must be set before LoadConfiguration runs, because that method reads it.
            this.ConfigPath = Path.Combine(RootPath, "config.json");

            if (config == null)
            {
                this.LoadConfiguration();
            }
            else
            {
                this.Configuration = config;
            }

            // Guid reads Configuration.Guid, so Configuration must be non-null by now. The new
            // Guid stays in memory until SaveConfiguration is called.
            if(Guid == Guid.Empty)
            {
                Configuration.Guid = Guid.NewGuid();
            }
        }
		
        public void LoadConfiguration()
		{
            Configuration = LoadableModule.LoadConfiguration(ConfigPath);
		}

        public Boolean SaveConfiguration()
        {
            return SaveConfiguration(ConfigPath, Configuration);
        }

        public void SyncVersionInformation()
        {
            // GetCallingAssembly returns the assembly of the method that called this one, so a
            // module calling this from its own code gets its own file version.
            var version = IoUtility.FileGetVersion(IoUtility.AssemblyGetFileFullName(Assembly.GetCallingAssembly()));

            if (version == null || Configuration.Version == version)
            {
                return; // nothing to update
            }

            var oldVersion = Configuration.Version;
            Configuration.Version = version;
            SaveConfiguration();

            _logger.Debug("Updated {0} from version {1} to version {2}", Name, oldVersion, version);
        }
    }
}
