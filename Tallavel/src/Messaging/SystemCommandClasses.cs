/*
 * Option types for the exit, toggle-debug, delete-app and uninstall commands. ExitOptions,
 * DeleteAppOptions and UninstallOptions add nothing beyond the inherited help flag and Arguments.
 */
using CommandLine;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Messaging
{
    [ExcludeFromCodeCoverage]
    public class ExitOptions : CommandOptions
    {
        #region "Command Line Options" Inherited from CommandOptions
        
        #endregion

        #region "Command Line Options"

        #endregion
    }

    [ExcludeFromCodeCoverage]
    public class ToggleDebugOptions : CommandOptions
    {
        #region "Command Line Options" Inherited from CommandOptions
        
        #endregion

        #region "Command Line Options"

        /// <summary>
        /// Disable and Enable share the "toggle" mutually exclusive set, so the parser reports an
        /// error if both are given. When neither flag is given, both stay false.
        /// </summary>
        [Option('d', "disable", MutuallyExclusiveSet = "toggle", HelpText = "Disables debugging")]
        public bool Disable { get; set; }

        [Option('e', "enable", MutuallyExclusiveSet = "toggle", HelpText = "Enables debugging")]
        public bool Enable { get; set; }

        #endregion
    }

    [ExcludeFromCodeCoverage]
    public class DeleteAppOptions : CommandOptions
    {
        #region "Command Line Options" Inherited from CommandOptions

        #endregion

        #region "Command Line Options"

        #endregion
    }

    [ExcludeFromCodeCoverage]
    public class UninstallOptions : CommandOptions
    {
        #region "Command Line Options" Inherited from CommandOptions

        #endregion

        #region "Command Line Options"

        #endregion
    }
}
