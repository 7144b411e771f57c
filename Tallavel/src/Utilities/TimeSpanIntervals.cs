/*
 * Units of time from largest to smallest; with no explicit values they number from Years = 0 to
 * Ticks = 8.
 */
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Utilities
{
    /// <summary>
    ///     Intervals within a timespan
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum TimeSpanIntervals
    {
        Years,
        Months,
        Weeks,
        Days,
        Hours,
        Minutes,
        Seconds,
        Milliseconds,
        Ticks
    }
}
