using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    /// <summary>
    ///     This exception is thrown when you attempt to register a configuration listener
    ///     which is already registered
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DuplicateConfigurationListenerException : Exception
    {
        /// <summary>
        /// The key is quoted as given. A null key shows as empty quotes.
        /// </summary>
        public DuplicateConfigurationListenerException(String key)
            : base("The configuration '" + key + "' has already been registered")
        {
        }
    }
}
