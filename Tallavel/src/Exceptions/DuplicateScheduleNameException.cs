using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Exceptions
{
    /// <summary>
    ///     This exception is thrown if a schedule with a duplicate registration is requested to be
    ///     registered with the schedule system
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DuplicateScheduleNameException : Exception
    {
        /// <summary>
        /// The name is quoted as given. A null name shows as empty quotes.
        /// </summary>
        public DuplicateScheduleNameException(string scheduleName)
            : base("The schedule '" + scheduleName + "' already exists")
        {
        }
    }
}
