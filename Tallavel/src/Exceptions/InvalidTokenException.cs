using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    /// <summary>
    /// Throws when encountering an invalid token
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class InvalidTokenException : Exception
    {
        /// <summary>
        /// Carries only the message. No token data is stored.
        /// </summary>
        public InvalidTokenException(String msg)
            : base(msg) { }
    }
}
