/*
 * Options for the help command, adding -c/--command to choose one command's help next to the
 * inherited -h.
 */
using CommandLine;
using System.Diagnostics.CodeAnalysis;
 

namespace Tallavel.Messaging
{
    [ExcludeFromCodeCoverage]
    public class HelpOptions : CommandOptions
    {
        #region "Command Line Options" Properties

        [Option('c', "command", HelpText = "Prints the help for the specific command")]
        public string Command { get; set; }

        #endregion
    }
}
