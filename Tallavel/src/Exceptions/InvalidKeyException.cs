/*
 * Message-only exception; the constructor forwards its text to Exception unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message)
            : base(message)
        {
        }
    }
}
