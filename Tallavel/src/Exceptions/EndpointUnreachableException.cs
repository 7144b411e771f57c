/*
 * Exception whose message is built by String.Format; a malformed format makes the constructor
 * itself throw FormatException.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class EndpointUnreachableException : Exception
    {
        public EndpointUnreachableException(String format, params Object[] args)
            : base(String.Format(format, args))
        {
        }
    }
}
