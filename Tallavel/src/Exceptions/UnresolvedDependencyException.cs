/*
 * Message-only exception whose constructor hands the text straight to Exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class UnresolvedDependencyException : Exception
    {
        public UnresolvedDependencyException(string message) : base(message)
        {
        }
    }
}
