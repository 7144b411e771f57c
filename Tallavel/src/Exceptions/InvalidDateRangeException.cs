/*
 * Exception that only passes the given message to Exception, with no extra fields.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class InvalidDateRangeException : Exception
    {
        public InvalidDateRangeException(string message) : base(message)
        {
        }
    }
}
