/*
 * Exception carrying only a caller-supplied message, adding nothing beyond Exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class InsecureUriException : Exception
    {
        public InsecureUriException(string message) : base(message)
        {
        }
    }
}
