/*
 * Holds the fields every product report shares and offers the registry lookup that subclass
 * constructors use to probe freshness.
 */
using Microsoft.Win32;
using NLog;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using System;
using System.Text.RegularExpressions;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{

    public class BaseAntiVirus
    {
        /// <summary>
        /// One static NLog logger shared by every subclass, so their messages appear under this
        /// class's logger name.
        /// </summary>
        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        public BaseAntiVirus(Software softwareEntry, string name, string vendor, string version)
        {
            Name = name;
            // Without a vendor, the text of the name before its first whitespace is used, e.g.
            // "Acme Shield Pro" gives "Acme".
            Vendor = string.IsNullOrEmpty(vendor) ?
                         Regex.Replace(name, @"\s.*", string.Empty) :
                         vendor;
            Version = version;
        }

        #region Properties

        public string Name { get; set; }
        public string Vendor { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Set to 1 when a subclass finds recent signatures; otherwise it stays at 0, which covers
        /// both stale and unknown.
        /// </summary>
        public int UpToDate { get; set; }

        #endregion

        #region Code

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE. Returns null when the subkey or the named value is
        /// missing, and disposes the key before returning.
        /// </summary>
        public object GetRegistryKey(string parentPath, string childName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(parentPath))
            {
                return key?.GetValue(childName);
            }
        }
        #endregion
    }
}
