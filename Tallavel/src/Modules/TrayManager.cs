using System.Collections.Generic;

namespace Tallavel.Modules
{
    /// <summary>
    /// Class that handles all tray submenu registration
    /// </summary>
    public class TrayManager
    {
        /// <summary>
        /// Set once by the static constructor before first use.
        /// </summary>
        public static TrayManager Instance { get; }
        public IDictionary<string, TrayConfiguration> Registry { get; }

        static TrayManager()
        {
            Instance = new TrayManager();
        }

        private TrayManager()
        {
            Registry = new Dictionary<string, TrayConfiguration>();   
        }

        public bool ContainsConfiguration(string module)
        {
            return Registry.ContainsKey(module);
        }

        /// <summary>
        /// Returns a configuration for a given module; null if no branch exists for the key
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public TrayConfiguration GetConfiguration(string module)
        {
            // Unknown module names give null, not an exception.
            if (ContainsConfiguration(module))
            {
                return Registry[module];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The first registration for a module wins. A later call returns false and leaves the
        /// existing configuration in place.
        /// </summary>
        public bool Register(string module, TrayConfiguration config)
        {
            if (ContainsConfiguration(module))
            {
                return false;
            }
            Registry[module] = config;
            return true;
        }
    }
}
