/*
 * Deploys the agent to remote Windows hosts and finds reachable hosts. PingSweep pings targets in
 * parallel and resolves the ones that reply. PushToHost asks the user for credentials through a
 * dialog, then uses RemotePowershell to run the PowerShell install script built by
 * BuildInstallCommand. If the install log reports that the account already exists, it runs the
 * reinstall script instead. If the remote session fails, it first runs a bundled executable to
 * enable PowerShell remoting and then retries the install once. The ping sender is a settable
 * static so a different one can be substituted.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;
using Ookii.Dialogs.Wpf;
using Tallavel.RemotingModule.Storage;
using Tallavel.Storage;
using Tallavel.Utilities.Api;

namespace Tallavel.RemotingModule.Utilities {
    
    public static class RemoteSystem {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static readonly string _paexec = Path.Combine("resources", "paexec.exe");

        private const int TIMEOUT = 30000;
        private const int SWEEP_TIMEOUT = 600000;

        /// <summary>
        /// Settable so that PingSweep and ValidateAndTranslateTarget can use another
        /// AbstractPingRunner; the static constructor installs the default one.
        /// </summary>
        public static AbstractPingRunner PingRunner { get; set; }

        static RemoteSystem() {
            PingRunner = new PingRunner();
        }

        /// <summary>
        /// The executable is found relative to the assembly's own directory, not the working
        /// directory. Host, user and password are each quoted separately with QuoteArgument. The
        /// method returns true whenever the process exits within 30 seconds, without checking its
        /// exit code, and false if it is still running at that point.
        /// </summary>
        public static bool EnableRemoting(string host, string user, string pwd) {
            var rootDirectory = Directory.GetParent(Assembly.GetAssembly(typeof(RemoteSystem)).Location).FullName;
            var exe = Path.Combine(rootDirectory, _paexec);
            var args = QuoteArgument(@"\\" + host) +
                       @" -u " +
                       QuoteArgument(user) +
                       @" -p " +
                       QuoteArgument(pwd) +
                       @" -s -d powershell.exe ""Enable-PsRemoting -force""";

            var procInfo = new ProcessStartInfo(exe, args);
            procInfo.UseShellExecute = false;
            procInfo.CreateNoWindow = false;

            using (var p = Process.Start(procInfo)) {
                if (p.WaitForExit(TIMEOUT)) {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Quotes one argument by Windows command-line parsing rules: backslashes are counted and
        /// only doubled when they precede a quote or the closing quote. For example, C:\dir\
        /// becomes "C:\dir\\", and a\"b becomes "a\\\"b". A null or empty value becomes "".
        /// </summary>
        private static string QuoteArgument(string value) {
            if (string.IsNullOrEmpty(value)) {
                return "\"\"";
            }

            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value) {
                if (c == '\\') {
                    backslashes++;
                    continue;
                }

                if (c == '"') {
                    sb.Append('\\', backslashes * 2 + 1);
                } else {
                    sb.Append('\\', backslashes);
                }

                backslashes = 0;
                sb.Append(c);
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The backtick is escaped first so that the backticks added for $ and " are not doubled
        /// again; for example, a$b" becomes a`$b`". This keeps the value literal inside a
        /// double-quoted PowerShell string.
        /// </summary>
        private static string EscapePowerShellString(string value) {
            return value?.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
        }
        
        public static IPHostEntry Lookup(string host) {
            return Dns.GetHostEntry(host);
        }

        /// <summary>
        /// Starts one task per target and returns the resolved entries in the order of the input
        /// array, dropping targets that gave no successful ping. The wait is capped at ten minutes,
        /// and exceptions from it are logged. An empty array yields an empty list.
        /// </summary>
        public static IList<IPHostEntry> PingSweep(string[] targets) {
            var totalCount = targets.Length;
            IList<IPHostEntry> validHostEntries = new List<IPHostEntry>();
            
            var pingTasks = new Task<IPHostEntry>[totalCount];
            for (var ii = 0; ii < totalCount; ii++) {
                string target = targets[ii];
                pingTasks[ii] = Task<IPHostEntry>.Factory.StartNew(() => ValidateAndTranslateTarget(target));
            }

            try {
                Task.WaitAll(pingTasks, SWEEP_TIMEOUT);
            } catch (AggregateException ex) {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Exception while waiting on pings");
            }
            
            for (var ii = 0; ii < totalCount; ii++) {
                // Reading Result blocks on any task still running after the wait above; the tasks
                // do not fault because ValidateAndTranslateTarget catches every exception.
                var entry = pingTasks[ii].Result;
                if (entry == null) continue;
                validHostEntries.Add(entry);
            }
            
            _logger.Info("Found {0} valid hosts", validHostEntries.Count);
            
            return validHostEntries;
        }

        /// <summary>
        /// One ping attempt with a 1000 ms timeout. A reply other than Success, or any exception in
        /// the ping or the DNS lookup, gives null.
        /// </summary>
        public static IPHostEntry ValidateAndTranslateTarget(string target) {
            try {
                if (PingRunner.Send(target, 0, 1000)?.Status == IPStatus.Success) {
                    _logger.Debug("Successful ping on target {0}", target);

                    return Lookup(target);
                }
            } catch (Exception) {
                //ignored
            }

            return null;
        }
        
        /// <summary>
        /// Returns the install log text. It returns null when the dialog is dismissed, and it can
        /// also return null when the calls below fail.
        /// </summary>
        public static string PushToHost(string host) {
            string result = null;
            
            using (var dialog = new CredentialDialog()) {
                dialog.ShowSaveCheckBox = false;
                dialog.WindowTitle = "";
                dialog.MainInstruction = @"Enter Login Credentials";
                dialog.Content = @"Please enter the credentials needed to log into " + host + @". We do not store these credentials, either locally or remotely.";
                dialog.Target = host;

                if (dialog.ShowDialog()) {
                    var credential = dialog.Credentials;
                    var remote = new RemotePowershell(host, credential);

                    try {
                        remote.Connect(true);
                        result = remote.Execute(BuildInstallCommand(GlobalStore.Instance.Key));
                        // This text is looked for in the returned installer log, which
                        // BuildInstallCommand's script returns as its output.
                        if (result.Contains("Error 1316. The specified account already exists.")) {
                            _logger.Info("It appears that the remote system already has an agent installed. Attempting to reinstall.");
                            result = remote.Execute(BuildReinstallCommand(GlobalStore.Instance.Key));
                        }
                    } catch (Exception ex) {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "There was an error while trying push to the remote host {0}", host);
                        // The fallback enables remoting with the dialog's plain-text credentials
                        // and then retries only the install, not the reinstall path. A second
                        // failure is logged and the earlier result is kept.
                        EnableRemoting(host, credential.UserName, credential.Password);
                        try {
                            remote.Connect(true);
                            result = remote.Execute(BuildInstallCommand(GlobalStore.Instance.Key));
                        } catch (Exception) {
                            _logger.Error(ex, "There was an error while trying push to the remote host {0}", host);
                        }
                    }
                } else {
                    _logger.Info("The prompt for credentials was dismissed by the user");
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Each line becomes part of one script through Execute(string[]). The script downloads the
        /// installer to a temp file, runs a quiet install with SITE_KEY set and logging to a second
        /// temp file, deletes the installer and returns the log contents. The download URL and key
        /// are escaped because they are embedded in double-quoted strings.
        /// </summary>
        public static string[] BuildInstallCommand(string key) {
            var script = new[] {
                @"$file = [System.IO.Path]::GetTempFileName()",
                @"$logFile = [System.IO.Path]::GetTempFileName()",
                @"$url = """ + EscapePowerShellString(RemotingStore.Instance.DownloadUrl) +@"""",
                @"$wc = New-Object System.Net.WebClient",
                @"$wc.DownloadFile($url, $file)",
                @"Start-Process -FilePath msiexec -ArgumentList /quiet, /i, $file, SITE_KEY=""" + EscapePowerShellString(key) + @""", /log, $logFile -Wait",
                @"Remove-Item $file",
                @"return (Get-Content $logFile)"
            };

            return script;
        }

        /// <summary>
        /// Same download and install as BuildInstallCommand, but it first runs a quiet uninstall of
        /// the same package and waits five seconds before installing.
        /// </summary>
        public static string[] BuildReinstallCommand(string key) {
            var script = new[] {
                @"$file = [System.IO.Path]::GetTempFileName()",
                @"$logFile = [System.IO.Path]::GetTempFileName()",
                @"$url = """ + EscapePowerShellString(RemotingStore.Instance.DownloadUrl) + @"""",
                @"$wc = New-Object System.Net.WebClient",
                @"$wc.DownloadFile($url, $file)",
                // Uninstaller
                @"Start-Process -FilePath msiexec -ArgumentList /quiet, /x, $file -Wait",
                @"Sleep 5",
                // Installer
                @"Start-Process -FilePath msiexec -ArgumentList /quiet, /i, $file, SITE_KEY=""" + EscapePowerShellString(key) + @""", /log, $logFile -Wait",
                @"Remove-Item $file",
                @"return (Get-Content $logFile)"
            };

            return script;
        }
    }
}
