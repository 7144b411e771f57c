/*
 * Checks a server-supplied module list for a newer Windows agent shell build, then downloads the
 * installer, checks its certificate and launches it through msiexec; it also uninstalls the
 * installed agent shell. RequestUpdates drives the flow: it fetches the module list, asks
 * ShouldUpdateAgentShell whether the "Windows" entry is newer than the running version, records
 * the attempt in GlobalStore, then calls RunUpdate. The running version is read once from the
 * entry assembly's file and cached in a static field. RequestUpdates and Uninstall report their
 * errors to TelemetryApi and log them instead of rethrowing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Tallavel.Logging;
using Tallavel.Modules;
using Tallavel.Storage;
using Tallavel.Utilities.JSON;

namespace Tallavel.Utilities.Api
{
    public class InstallationApi
    {
        /// <summary>
        /// Built on each call, so it uses whatever key and base URL GlobalStore holds at install
        /// time. Quotes are stripped because each value is wrapped in double quotes on the msiexec
        /// command line, where an embedded quote would end the property value early. As a public
        /// static field it can be replaced with another delegate.
        /// </summary>
        public static Func<string> InstallerArguments = () =>
        {
            return String.Format("SITE_KEY=\"{0}\" TROUBLESHOOTING_HOST=\"{1}\"", StripQuotes(GlobalStore.Instance.Key), StripQuotes(GlobalStore.Instance.BaseUrl));
        };

        /// <summary>
        /// Passed to AgentApi.GetModuleListFromServer as its wait-loop limit.
        /// </summary>
        private const int MAX_WAIT_LOOPS = 50;
        /// <summary>
        /// Null until GetVersion first runs; after that it holds the cached result.
        /// </summary>
        private static Version _version = null;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool UpdateDetected = false;
        /// <summary>
        /// Matched against ModuleVersionInformation.OperatingSystem to find the agent shell entry,
        /// both in ShouldUpdateAgentShell and in RunUpdate.
        /// </summary>
        public const string OS_UPDATE_ID = "Windows";

        private static string StripQuotes(string value)
        {
            // Null passes through unchanged; for example a"b becomes ab.
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Comparison with an already known version.
        /// </summary>
        public static int CompareVersions(Version version1, Version version2)
        {
            // Follows Version.CompareTo: below zero when version1 is older, zero when equal, above
            // zero when newer; a null version2 counts as older than any version.
            return version1.CompareTo(version2);
        }

        public static int CompareToCurrentVersion(Version version)
        {
            // The argument comes first, so a positive result means the given version is newer than
            // the running one, e.g. server 2.1.0 against running 2.0.5 gives 1.
            return CompareVersions(version, GetVersion());
        }

        public static void RequestUpdates()
        {
            try
            {
                _logger.Info("Autoupdate job is starting");
                var modules = AgentApi.GetModuleListFromServer(MAX_WAIT_LOOPS);
                // With an empty list there is nothing to compare, so the job ends before the
                // attempt counter or the restart flag is touched.
                if (modules.Count == 0)
                {
                    return;
                }

                if (ShouldUpdateAgentShell(modules))
                {
                    // The attempt is counted and saved before RunUpdate, so it is persisted even
                    // when the download or install fails.
                    IncrementUpdateCount();
                    RunUpdate(modules);
                }

                // This is checked whether or not an update ran; RunUpdate also signals on its own
                // after launching an installer.
                if (ExecutionManager.Instance.RestartRequested)
                {
                    ExecutionManager.Instance.SignalUpdate();
                }
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "An error was encountered while running the autoupdate job:");
            }
        }

        private static void IncrementUpdateCount()
        {
            GlobalStore.Instance.UpdateAttempts += 1;
            GlobalStore.Instance.UpdateAttemptTimestamp = DateTime.Now;
            GlobalStore.Instance.Save();
        }

        /// <summary>
        /// Returns true only when the first "Windows" entry has a download URL and a version, and
        /// that version is newer than the running one; every other case is logged at debug level
        /// and returns false.
        /// </summary>
        public static bool ShouldUpdateAgentShell(IList<ModuleVersionInformation> modules)
        {
            // Check version of Agent Shell
            var agentShell = modules.FirstOrDefault(delegate (ModuleVersionInformation module) { return module.OperatingSystem == OS_UPDATE_ID; });
            if (agentShell == null)
            {
                return false; //No agent shell, no update... maybe we aren't hosted with the new sandbox
            }

            if (string.IsNullOrEmpty(agentShell.Url))
            {
                _logger.Debug("We have an Agent Shell entry, but it doesn't have a download URL!");
                return false;
            }

            //Version info is in modules - if we have not version info, don't update
            if (!agentShell.HasVersion)
            {
                _logger.Debug("Attempted to check for an update, but the version info from the server is empty");
                return false;
            }

            // Example: server 1.4.0 against running 1.5.0 gives -1 and is skipped, equal versions
            // give 0 and are skipped, and server 1.6.0 reaches the default case and returns true.
            switch (CompareToCurrentVersion(agentShell.Version))
            {
                case -1:
                    _logger.Debug("Skipping update since our version {0} is newer than the server version {1}", GetVersion(), agentShell.Version);
                    return false;
                case 0:
                    _logger.Debug("Skipping update since we're already at the current version of {0}", GetVersion());
                    return false;
                default:
                    _logger.Info("An upgrade to version {0} is available", agentShell.Version);
                    return true;
            }
        }

        public static Version GetVersion()
        {
            if (_version == null)
            {
                string path = IoUtility.AssemblyGetFileFullName(Assembly.GetEntryAssembly());
                // When no file version can be read, SafeValue.VersionZero is used and cached as
                // well, so the file is read at most once.
                _version = IoUtility.FileGetVersion(path) ?? SafeValue.VersionZero;
            }

            return _version;
        }

        /// <summary>
        /// Downloads and runs the update executable for the agent
        /// </summary>
        /// <param name="modules">List of modules from the host including the agent shell</param>
        /// <param name="installerName">The filename for the downloaded installer</param>
        public static bool RunUpdate(IList<ModuleVersionInformation> modules, string installerName="Installer.msi")
        {
            // Takes the same first "Windows" entry as ShouldUpdateAgentShell, so callers must make
            // sure such an entry exists; FirstOrDefault gives null otherwise.
            string downloadLink = modules.FirstOrDefault(delegate (ModuleVersionInformation module) { return module.OperatingSystem == OS_UPDATE_ID; }).Url;
            _logger.Debug("Downloading the latest update...");
            string filePath = HttpHelper.HttpDownload(downloadLink, installerName);
            _logger.Debug("Verifying the latest update...");

            // Installation goes ahead only when the download produced a file that exists and
            // passes the certificate check; otherwise this returns false without signalling.
            if (filePath == null || !File.Exists(filePath) || !ModuleManager.Instance.CertificateValidator.CheckFileCertificate(filePath))
            {
                return false;
            }

            _logger.Info("About to install {0}", filePath);
            // Installs quietly with /i, passes the site properties from InstallerArguments and
            // writes the msiexec log to update.log in the logging folder; output handed to the
            // callback is discarded.
            ProcessUtilities.RunProcessAsync("msiexec", "/quiet /i \"" + StripQuotes(filePath) + "\" " + InstallerArguments() + " /log \"" + StripQuotes(InstallationApi.GetLogPath("update.log")) + "\"", delegate (string output) { });

            // A true result means the installer was launched, not that the installation finished
            // or succeeded.
            ExecutionManager.Instance.SignalUpdate();

            return true;
        }

        public static void Uninstall()
        {
            try
            {
                var installed = WinSoftwareUtility.GetInstalledSoftwareItem(false, new System.Predicate<WinSoftwareItem>(delegate (WinSoftwareItem item)
                {
                    // The display name is compared case-insensitively, while the publisher must
                    // start with "Tallavel" exactly.
                    return String.Compare("Agent Shell", item.DisplayName, true) == 0 && item.Publisher.StartsWith("Tallavel");
                }));
                if (installed == null)
                {
                    _logger.Error("Attempted to uninstall the agent, however we could not locate the product key");
                    return;
                }

                _logger.Info("Uninstalling the Agent Shell");
                // The uninstall log goes to the same logging folder as update.log.
                installed.Uninstall(InstallationApi.GetLogPath("uninstall.log"));
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e);
            }
        }

        public static string GetLogPath(string logName)
        {
            return LoggingManager.GetLoggingPath(logName);
        }
    }
}
