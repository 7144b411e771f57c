/*
 * Describes one installed program read from a registry key, using values such as DisplayName,
 * Publisher, InstallDate and Version. The constructor hands the key to the RegistryKey property,
 * whose private setter runs LoadFromRegistryKey. There each value is read in its own try block, so
 * one bad or missing value leaves only that property unset and is reported to telemetry. Compare
 * orders items by DisplayName with null items first, and Update and Uninstall start msiexec
 * against an installer file or the ProductCode.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;

namespace Tallavel.Utilities
{
    public class WinSoftwareItem : IComparable, IComparable<WinSoftwareItem>
    {
        /// <summary>
        /// Decodes a packed version DWORD: the value is written as hex and left-padded to eight
        /// digits. The top byte becomes major, the next byte minor, and the low 16 bits the third
        /// part. Example: 16908291 is 0x01020003, giving 1.2.3; 0 gives 0.0.0 and -1 gives
        /// 255.255.65535. On an exception it reports to telemetry and returns an empty Version,
        /// 0.0.
        /// </summary>
        public static Version RegDwordIntegerVersionParse(int decimalVersion)
        {
            try
            {
                string versionHex = decimalVersion.ToString("X");

                for (; versionHex.Length < 8; versionHex = "0" + versionHex)
                {

                }

                if (!string.IsNullOrEmpty(versionHex) && versionHex.Length >= 5)
                {
                    string majorHex = versionHex.Substring(0, 2);
                    string minorHex = versionHex.Substring(2, 2);
                    string remainderHex = versionHex.Substring(4, versionHex.Length - 4);

                    int major = int.Parse(majorHex, NumberStyles.HexNumber);
                    int minor = int.Parse(minorHex, NumberStyles.HexNumber);
                    int remainder = int.Parse(remainderHex, NumberStyles.HexNumber);

                    return new Version(major, minor, remainder);
                }
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            return new Version();
        }

        /// <summary>
        /// A null item sorts before any item, and two nulls or the same reference are equal.
        /// Otherwise DisplayName decides through the culture-sensitive, case-sensitive
        /// string.Compare, where a null name sorts first.
        /// </summary>
        public static int Compare(WinSoftwareItem item1, WinSoftwareItem item2)
        {
            if (item1 == null)
            {
                if (item2 == null) return 0;
                return -1;
            }
            if (item2 == null) return 1;
            if (item1 == item2) return 0;
            return string.Compare(item1.DisplayName, item2.DisplayName);
        }

        /// <summary>
        /// Assigned only inside LoadFromRegistryKey, which the private RegistryKey setter calls.
        /// </summary>
        private RegistryKey _regKey;

        public string DisplayName { get; set; }
        public string Publisher { get; set; }
        public RegistryKey RegistryKey
        {
            get { return _regKey; }
            private set { LoadFromRegistryKey(value); }
        }

        public string RegistryKeyPath { get; set; }
        public string ProductCode { get; set; }
        public string UninstallString { get; set; }
        public string InstallLocation { get; set; }
        public DateTime? InstallDate { get; set; }
        public string DisplayVersion { get; set; }
        public Version Version { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public bool IsSystemComponent { get; set; }

        public WinSoftwareItem()
        {
        }

        public WinSoftwareItem(RegistryKey registryKey, string productCode)
        {
            ProductCode = productCode;
            RegistryKey = registryKey;
        }

        private void LoadFromRegistryKey(RegistryKey regKey)
        {
            // A null key, or the key already loaded, returns without touching any property, so the
            // load runs once per distinct key.
            if (regKey == null) return;
            if (regKey == _regKey) return;
            _regKey = regKey;

            // Key Path
            try
            {
                RegistryKeyPath = regKey.Name;
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Display Name
            try
            {
                // If SafeValue.String falls back to null, Trim throws; the catch reports it and
                // DisplayName keeps its previous value.
                DisplayName = SafeValue.String(regKey.GetValue("DisplayName"), null).Trim();
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Publisher
            try
            {
                Publisher = SafeValue.String(regKey.GetValue("Publisher"), null).Trim();
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Uninstall String
            try
            {
                UninstallString = SafeValue.String(regKey.GetValue("UninstallString"), null).Trim();
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Install Location
            try
            {
                InstallLocation = SafeValue.String(regKey.GetValue("InstallLocation"), null).Trim();
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Install Date
            try
            {
                // The value must be an eight-digit year-month-day string; anything else throws, is
                // reported, and leaves InstallDate null.
                InstallDate = DateTime.ParseExact(SafeValue.String(regKey.GetValue("InstallDate"), null).Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Display Version (VersionString)
            try
            {
                DisplayVersion = SafeValue.String(regKey.GetValue("DisplayVersion"), null).Trim();
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Version (based on displayVersion or on the int version dword)
            try
            {
                // The Version DWORD is decoded before the call whatever DisplayVersion holds, and
                // SafeValue.Version receives both; with the 0 fallback the decoded value is 0.0.0.
                Version = SafeValue.Version(DisplayVersion, RegDwordIntegerVersionParse(SafeValue.Integer(regKey.GetValue("Version"), 0)));
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Major Version
            try
            {
                VersionMajor = SafeValue.Integer(regKey.GetValue("VersionMajor"), 0);
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // Minor Version
            try
            {
                VersionMinor = SafeValue.Integer(regKey.GetValue("VersionMinor"), 0);
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }

            // System Component
            try
            {
                // GetValue defaults to 0 when SystemComponent is absent, so only a stored value of
                // exactly 1 marks a system component.
                IsSystemComponent = SafeValue.Integer(regKey.GetValue("SystemComponent", 0), 0) == 1;
            }
            catch (Exception e)
            {
                Api.TelemetryApi.Instance.SendException(e);
            }
        }

        public bool Update(string installerFileFullName, string installerArguments = null, string logFileFullName = "update.log")
        {
            // Starts msiexec through ProcessUtilities.RunProcessAsync with an empty output
            // callback; a null installerArguments adds nothing to the command line, and true only
            // means a Process was returned, not that msiexec succeeded.
            Process proc = ProcessUtilities.RunProcessAsync("msiexec", "/quiet /i \"" + installerFileFullName + "\" " + installerArguments + " /log \"" + logFileFullName + "\"", output => { });
            return proc != null;
        }

        public bool Uninstall(string logFileFullName = "uninstall.log")
        {
            // Removal is keyed by ProductCode with /qn and a log file; as with Update, true only
            // means a Process was returned.
            Process proc = ProcessUtilities.RunProcessAsync("msiexec", "/x " + ProductCode + " /qn /log \"" + logFileFullName + "\"", output => { });
            return proc != null;
        }

        public override string ToString()
        {
            // May return null when DisplayName was never read.
            return DisplayName;
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Anything that is not a WinSoftwareItem, including null, compares as -1; other items
            // go through Compare.
            if (this == obj) return 0;
            WinSoftwareItem item = obj as WinSoftwareItem;
            if (item != null) return CompareTo(item);
            return -1;
        }

        #endregion

        #region IComparable<WinSoftwareItem> Members

        public int CompareTo(WinSoftwareItem item)
        {
            return Compare(this, item);
        }

        #endregion
    }
}
