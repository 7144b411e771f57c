using CommandLine;
using Tallavel.Messaging;

namespace Tallavel.Shell
{
    /// <summary>
    /// AgentShell.exe's command-line options. <see cref="Instance"/> is never null: a process that
    /// parsed no command line (the service, a module's tests) sees the defaults.
    /// </summary>
    public class AgentShellOptions : CommandOptions
    {
        #region Singleton

        public static AgentShellOptions Instance { get; set; } = new AgentShellOptions();

        #endregion

        #region "Command Line Options"

        [Option('n', "noschedule", HelpText = "Starts the agent without adding any schedules")]
        public bool NoSchedule { get; set; }

        #endregion
    }
}
