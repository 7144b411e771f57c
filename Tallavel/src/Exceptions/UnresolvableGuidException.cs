/*
 * Exception that only carries the caller's message, with no added fields or behaviour.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class UnresolvableGuidException : Exception
    {
        public UnresolvableGuidException(string message) : base(message)
        {
        }
    }
}
