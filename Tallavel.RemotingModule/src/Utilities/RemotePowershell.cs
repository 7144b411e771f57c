/*
 * Runs PowerShell scripts on a remote Windows host over WS-Management using a username and
 * SecureString password. Connect opens a runspace and caches it in PsRunspace, and Disconnect
 * closes it and clears the cache. Execute and HashExecute both go through Run, which connects if
 * needed, invokes the script and then disconnects. As a result, each successful command leaves no
 * open runspace behind. Failures are sent to telemetry and logged instead of being thrown. Run
 * then yields an empty result set, and the Execute methods return null only when their own
 * processing throws.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using Tallavel.Utilities.Api;

namespace Tallavel.RemotingModule.Utilities {
    
    public class RemotePowershell {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string SCHEMA = @"http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

        public string Host { get; private set; }
        public string User { get; set; }
        public SecureString Password { get; set; }

        private Runspace PsRunspace { get; set; }

        public RemotePowershell(string host, string user) : this(host, user, null) { }
        /// <summary>
        /// The plain-text password is copied into the SecureString one character at a time; a null
        /// password leaves it empty, not null.
        /// </summary>
        public RemotePowershell(string host, string user, string password) {
            Host = host;
            User = user;
            Password = new SecureString();
            if (password != null) {
                foreach (var c in password) {
                    Password.AppendChar(c);
                }
            }
        }
        
        /// <summary>
        /// Reuses the credential's SecurePassword object directly rather than building a new one.
        /// </summary>
        public RemotePowershell(string host, NetworkCredential credential) {
            Host = host;
            User = credential.UserName;
            Password = credential.SecurePassword;
        }

        /// <summary>
        /// Returns the cached runspace when one is open, so repeated calls share a session until
        /// Disconnect clears it.
        /// </summary>
        public Runspace Connect(bool useSsl = true) {
            if (PsRunspace != null) {
                return PsRunspace;
            }
            
            // The ping is informational only: a single attempt with a 1000 ms timeout whose result
            // is logged, and the connection is attempted either way, since hosts may block ICMP.
            var ping = new PingRunner().Send(Host, 0, 1000);
            if (ping?.Status != IPStatus.Success) {
                _logger.Info(@"The remote host {0} is not currently responding to pings", Host);
            } else {
                _logger.Info(@"The remote host {0} responded to our ping", Host);
            }

            _logger.Debug("Establishing remote powershell session to host {0}", Host);

            // Port 5985 is the standard WinRM HTTP listener.
            var conn = new WSManConnectionInfo(
                    new Uri($"http://{Host}:5985/wsman"),
                    SCHEMA,
                    new PSCredential(User, Password));


            var rs = RunspaceFactory.CreateRunspace(conn);
            rs.Open();

            PsRunspace = rs;
            return PsRunspace;
        }

        public void Disconnect() {
            if (PsRunspace == null) {
                return;
            }
            
            PsRunspace.Close();
            PsRunspace.Dispose();
            PsRunspace = null;
        }

        /// <summary>
        /// Each result object is rendered with ToString on its own line. If Run failed it returns
        /// an empty collection, so the result is an empty string rather than null.
        /// </summary>
        public string Execute(string cmd) {
            try {
                var sb = new StringBuilder();
                foreach (var result in Run(cmd)) {
                    sb.AppendLine(result.ToString());
                }

                return sb.ToString();
            } catch (Exception ex) {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred while trying to serialize the powershell results");
            }

            return null;
        }

        /// <summary>
        /// The lines are joined with CRLF and run as one script, so variables set by earlier lines
        /// stay visible to later ones.
        /// </summary>
        public string Execute(string[] cmds) {
            string cmd = string.Join("\r\n", cmds);
            return Execute(cmd);
        }

        /// <summary>
        /// Flattens the properties of every returned object into one dictionary, skipping null
        /// names, null values and method members. A property name seen twice, even across different
        /// result objects, makes Add throw; the whole call then returns null.
        /// </summary>
        public IDictionary<string, object> HashExecute(string cmd) {
            try {
                IDictionary<string, object> hash = new Dictionary<string, object>();
                foreach (var result in Run(cmd)) {
                    if (result != null) {
                        foreach (var member in result.Members) {
                            if (member.Name != null && member.Value != null && member.TypeNameOfValue != "System.Management.Automation.PSMethod") {
                                hash.Add(member.Name, member.Value);
                            }
                        }
                    }
                }

                return hash;
            } catch (Exception ex) {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred while trying to gather powershell results");
            }
            return null;
        }

        /// <summary>
        /// A runspace opened earlier by Connect is reused here and then closed by the Disconnect
        /// below. If Invoke throws, Disconnect is skipped, so the runspace stays cached for the
        /// next call. The empty collection created first is what gets returned in that case.
        /// </summary>
        private IEnumerable<PSObject> Run(string cmd) {
            ICollection<PSObject> results = new Collection<PSObject>();

            try {
                using (var psCmd = PowerShell.Create()) {
                    psCmd.Runspace = Connect(false);
                    psCmd.AddScript(cmd);
                    results = psCmd.Invoke();
                }
                Disconnect();
            } catch (Exception ex) {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred while trying to execute the powershell session");
            }

            return results;
        }
    }
}
