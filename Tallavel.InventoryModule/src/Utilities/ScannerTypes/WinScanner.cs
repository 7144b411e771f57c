namespace Tallavel.InventoryModule.Utilities.ScannerTypes
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Tallavel.InventoryModule.Exceptions;
    using Tallavel.InventoryModule.Storage.Snapshots;
    using Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes;
    using Tallavel.Utilities;
    using Tallavel.Utilities.JSON;

    /// <summary>
    /// Runs the scanner scripts that ship beside the module: a .ps1 with PowerShell, any other with python3.
    /// </summary>
    public class WinScanner : AbstractScanner
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly object _processLock = new object();
        private static Process _process;
        private static bool _cancelled;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Runs the script with each argument as <c>-Name "value"</c> and returns its JSON output as nested
        /// dictionaries and lists. Throws <see cref="ScannerException"/> when the script fails; a scan stopped by
        /// <see cref="CancelScan"/> returns an empty dictionary.
        /// </summary>
        public override IDictionary<string, object> Run(string script, IDictionary<string, object> arguments)
        {
            string scriptPath = Path.Combine(IoUtility.AssemblyGetParentDirectoryFullName(typeof(WinScanner)), script);
            string argumentText = string.Join(" ", arguments.Select(a => "-" + a.Key + " \"" + a.Value + "\""));
            ProcessStartInfo startInfo = scriptPath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\" " + argumentText)
                : new ProcessStartInfo("python3", "\"" + scriptPath + "\" " + argumentText);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;

            var errors = new StringBuilder();
            using (var process = new Process { StartInfo = startInfo })
            {
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) errors.AppendLine(e.Data); };
                _logger.Debug("Running {0} {1}", startInfo.FileName, startInfo.Arguments);
                lock (_processLock)
                {
                    _cancelled = false;
                    process.Start();
                    _process = process;
                }
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                lock (_processLock)
                {
                    _process = null;
                    if (_cancelled)
                    {
                        _logger.Info("The scan by {0} was cancelled", script);
                        return new Dictionary<string, object>();
                    }
                }

                if (process.ExitCode != 0)
                {
                    _logger.Error("The scanner script {0} failed with exit code {1}: {2}", script, process.ExitCode, errors);
                    throw new ScannerException();
                }
                if (errors.Length > 0)
                {
                    _logger.Warn("The scanner script {0} wrote errors: {1}", script, errors);
                }
                return TallavelJsonConverter.ToDictionary(output);
            }
        }

        /// <summary>
        /// Stops the script that is running, if any. Returns whether one was.
        /// </summary>
        public static bool CancelScan()
        {
            lock (_processLock)
            {
                if (_process == null)
                {
                    return false;
                }
                _cancelled = true;
                try
                {
                    _process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // it has just exited
                }
                return true;
            }
        }

        /// <inheritdoc/>
        public override IDictionary<string, object> ConstructInventoryScanArguments(InventoryCategory scanTypes)
        {
            IEnumerable<string> names = Enum.GetValues(typeof(InventoryCategory)).Cast<InventoryCategory>()
                .Where(c => c != InventoryCategory.None && c != InventoryCategory.All && (scanTypes & c) == c)
                .Select(c => EnumUtility.EnumGetDescription(c));
            return new Dictionary<string, object> { { "Categories", string.Join(",", names) } };
        }

        /// <inheritdoc/>
        public override IDictionary<string, object> ConstructEventScanArguments(int hours = 0, int limit = 0, string types = "", int[] id = null, bool include = false)
        {
            return new Dictionary<string, object>
            {
                { "Hours", hours },
                { "Limit", limit },
                { "Types", types },
                { "Id", string.Join(",", id ?? new int[0]) },
                { "Include", include }
            };
        }

        /// <summary>
        /// Adds an Antivirus entry for each Software entry that a known antivirus definition names.
        /// </summary>
        public static void AddAntivirusData(Snapshot snap)
        {
            var definitions = AntiVirusDefinition.GetDefinitions().ToList();
            foreach (var software in snap.Softwares.Entries)
            {
                var definition = definitions.FirstOrDefault(d => d.MatchesName(software.DisplayName));
                if (definition == null)
                {
                    continue;
                }
                var found = definition.CreateInstance(software);
                var antivirus = snap.Antiviruses.CreateAppendEmptyEntry();
                antivirus.DisplayName = found.Name;
                antivirus.Vendor = found.Vendor;
                antivirus.Version = found.Version;
                antivirus.UpToDate = found.UpToDate == 1;
                antivirus.PathToSignedProductExe = software.InstallLocation;
            }
        }

        /// <summary>
        /// Adds a SoftwareLicenses entry for each Software entry that carries a product key.
        /// </summary>
        public static void AddLicenseData(Snapshot snap)
        {
            foreach (var software in snap.Softwares.Entries.Where(s => !string.IsNullOrEmpty(s.ProductKey)))
            {
                var license = snap.SoftwareLicenses.CreateAppendEmptyEntry();
                license.Name = software.DisplayName;
                license.ProductKey = software.ProductKey;
            }
        }

        #endregion Public Methods
    }
}
