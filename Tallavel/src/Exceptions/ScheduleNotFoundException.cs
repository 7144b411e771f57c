using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    /// <summary>
    ///     This exception is thrown when a referenced schedule cannot be found in the
    ///     configuration registry
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ScheduleNotFoundException : Exception
    {
        /// <summary>
        /// The name is quoted as given. A null name shows as empty quotes.
        /// </summary>
        public ScheduleNotFoundException(String scheduleName)
            : base("The schedule '" + scheduleName + "' could not be found")
        {
        }
    }
}
