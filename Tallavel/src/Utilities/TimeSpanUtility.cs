/*
 * Helpers for TimeSpan arithmetic, parsing and timeout bookkeeping, all static and stateless apart
 * from the read-only constants. TimeSpan.MinValue and TimeSpan.MaxValue serve as "null" markers
 * alongside a missing nullable value (see IsNull). Timeout.InfiniteTimeSpan (-1 ms) is passed
 * through untouched by the multiply and timeout helpers. Nullable overloads screen out those
 * markers and then delegate to the plain overloads. The timeout helpers measure elapsed time from
 * a start date via GetTimeSpan, subtract it from a budget in GetTimeSpanRemaining, and clamp the
 * result into the MinTimeout..MaxTimeout range; the week, month and year constants are shared by
 * parsing and by int conversion.
 */
using System;
using System.Threading;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
    public static class TimeSpanUtility
    {        
        /// <summary>
        /// Fixed day counts used both to build spans from weeks, months or years and to convert
        /// them back; a month is always 30 days and a year 365, with no calendar or leap-year
        /// awareness.
        /// </summary>
        public const int DAYS_PER_WEEK = 7;
        public const int DAYS_PER_MONTH = 30;
        public const int DAYS_PER_YEAR = 365;

        /// <summary>
        /// Zero; returned by the non-nullable Max, Min and remaining-time helpers when they have
        /// nothing to compute from.
        /// </summary>
        public static readonly TimeSpan DefaultValue = TimeSpan.Zero;

        public static readonly TimeSpan MinTimeout = DefaultValue;
        /// <summary>
        /// 2147483646 ms is one below int.MaxValue, so a span clamped to this bound still converts
        /// to a positive int millisecond count (about 24.8 days).
        /// </summary>
        public static readonly TimeSpan MaxTimeout = TimeSpan.FromMilliseconds(2147483646);
        public static readonly TimeSpan TimeoutDoNotWait = TimeSpan.Zero;
        /// <summary>
        /// Equals TimeSpan.FromMilliseconds(-1), the value the wait APIs read as "wait forever";
        /// methods below compare against it before doing any arithmetic.
        /// </summary>
        public static readonly TimeSpan TimeoutInfinite = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// Missing values and the MinValue/MaxValue markers come back unchanged, so MinValue never
        /// reaches Negate, which has no positive TimeSpan for its magnitude.
        /// </summary>
        public static TimeSpan? Abs(TimeSpan? value)
        {
            if (IsNull(value))
            {
                return value;
            }
            return Abs(value.Value);
        }

        /// <summary>
        /// Negate throws OverflowException for TimeSpan.MinValue, since its magnitude has no
        /// positive counterpart.
        /// </summary>
        public static TimeSpan Abs(TimeSpan value)
        {
            if (value >= TimeSpan.Zero)
            {
                return value;
            }
            return value.Negate();
        }

        /// <summary>
        /// Sums only strictly positive, non-marker entries: nulls, zeros, negatives, MinValue and
        /// MaxValue are skipped because IsNullOrZero treats them all as empty. Example: Add(5s,
        /// null, -2s, 3s) yields 8s. Null or empty arrays give zero.
        /// </summary>
        public static TimeSpan Add(params TimeSpan?[] values)
        {
            var result = TimeSpan.Zero;
            if (values == null || values.Length == 0)
            {
                return result;
            }

            foreach (var value in values)
            {
                // GetValueOrDefault turns null into zero, which the check below then skips.
                var span = value.GetValueOrDefault();
                try
                {
                    if (IsNullOrZero(span) == false)
                    {
                        result = result.Add(span);
                    }
                }
                catch (OverflowException)
                {
                    // On overflow the running total saturates; since only positive spans are added
                    // here it becomes MaxValue, and later additions overflow again and keep it
                    // there.
                    result = span > TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds every entry, including negatives and zero. Example: Add(5s, -2s) gives 3s.
        /// </summary>
        public static TimeSpan Add(params TimeSpan[] values)
        {
            var result = TimeSpan.Zero;
            if (values == null || values.Length == 0)
            {
                return result;
            }

            foreach (var value in values)
            {
                try
                {
                    result = result.Add(value);
                }
                catch (OverflowException)
                {
                    // Saturation follows the sign of the entry that overflowed: a positive past
                    // the top gives MaxValue, a negative past the bottom gives MinValue. Summing
                    // continues from that value, so a later entry of opposite sign can pull the
                    // total back into range.
                    result = value > TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
                }
            }

            return result;
        }

        /// <summary>
        /// A value counts as null when it is absent or equals either extreme TimeSpan, which this
        /// class treats as an unset marker.
        /// </summary>
        public static bool IsNull(TimeSpan? value)
        {
            return value.HasValue == false || IsNull(value.Value);
        }

        public static bool IsNull(TimeSpan value)
        {
            return value == TimeSpan.MinValue || value == TimeSpan.MaxValue;
        }

        /// <summary>
        /// Also true for negative spans, not just zero; the short-circuit means value.Value is read
        /// only when HasValue is true.
        /// </summary>
        public static bool IsNullOrZero(TimeSpan? value)
        {
            return IsNull(value) || value.Value <= TimeSpan.Zero;
        }

        public static bool IsNullOrZero(TimeSpan value)
        {
            return IsNull(value) || value <= TimeSpan.Zero;
        }

        /// <summary>
        /// Returns the first entry that is neither null nor MinValue/MaxValue, like a coalesce;
        /// when every entry is empty, or none are given, the result is zero. Zero itself counts as
        /// a real value and is returned if it comes first.
        /// </summary>
        public static TimeSpan IfNull(params TimeSpan?[] values)
        {
            if (values == null || values.Length == 0)
            {
                return default(TimeSpan);
            }

            foreach (var span in values)
            {
                if (IsNull(span) == false)
                {
                    return span.Value;
                }
            }

            return default(TimeSpan);
        }

        /// <summary>
        /// Tries three formats in order: the standard TimeSpan.TryParse syntax, then a "number
        /// unit" phrase, then a loose colon-separated form. Null or empty input gives zero, and
        /// failures in the later stages are reported to telemetry rather than thrown.
        /// </summary>
        public static TimeSpan Parse(string timeSpanString)
        {
            TimeSpan time;
            if (string.IsNullOrEmpty(timeSpanString))
            {
                return default(TimeSpan);
            }

            if (TimeSpan.TryParse(timeSpanString, out time))
            {
                return time;
            }

            // After a failed TryParse the out value is zero, so this branch is always taken on
            // that path.
            if (time == default(TimeSpan))
            {
                // Second format, "<number> <unit>". A unit word without a trailing "s" gets one,
                // so "week" becomes "weeks" before the enum lookup, which is passed Years as its
                // default. Example: if the first word reads as 2 and the unit resolves to Weeks,
                // the result is 2 * 7 = 14 days.
                var parts = timeSpanString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length > 0)
                {
                    var num = SafeValue.Double(parts[0], 0);
                    // A first word that does not give a positive number, or a missing unit word,
                    // skips this format and falls through to the colon form below.
                    if ((num > 0) && (parts.Length > 1))
                    {
                        var intervalString = parts[1];
                        if (intervalString.EndsWith("s", StringComparison.InvariantCultureIgnoreCase) == false)
                        {
                            intervalString += "s";
                        }

                        try
                        {
                            var interval = SafeValue.Enum(intervalString, TimeSpanIntervals.Years);
                            time = TimeSpanFromInterval(num, interval);
                        }
                        catch (Exception e)
                        {
                            TelemetryApi.Instance.SendException(e);
                            // Exceptions from the lookup or from TimeSpanFromInterval, such as an
                            // overflow for a huge count, are logged, and parsing continues with
                            // the colon form instead of failing.
                            goto TimeSpanParameter;
                        }

                        return time;
                    }
                }
            }

            // Third format: colon-separated fields read one by one, so fields TryParse rejects as
            // out of range still count. Example: "1:2:75" fails TryParse because 75 seconds
            // exceeds 59, then gives hours 1, minutes 2, seconds 75, and the constructor carries
            // the excess into 1:03:15.
            TimeSpanParameter:

            if (time == default(TimeSpan))
            {
                try
                {
                    var parts = timeSpanString.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        var days = 0;
                        var hours = 0;
                        var minutes = 0;
                        var seconds = 0;
                        // A dot in the first field is read as "days.hours"; with three fields, the
                        // switch below overwrites that hours value from the same first field.
                        if (parts[0].Contains("."))
                        {
                            var sub = parts[0].Split('.');
                            if (sub.Length > 0)
                            {
                                days = SafeValue.Integer(sub[0], 0);
                                if (sub.Length > 1)
                                {
                                    hours = SafeValue.Integer(sub[1], 0);
                                }
                            }
                        }

                        // The field count decides the units from the left: three fields are h:m:s,
                        // two are m:s, one is s. With more than three fields no case applies, and
                        // only the days value above is kept.
                        switch (parts.Length)
                        {
                            case 3:
                                hours = SafeValue.Integer(parts[0], 0);
                                minutes = SafeValue.Integer(parts[1], 0);
                                seconds = SafeValue.Integer(parts[2], 0);
                                break;
                            case 2:
                                minutes = SafeValue.Integer(parts[0], 0);
                                seconds = SafeValue.Integer(parts[1], 0);
                                break;
                            case 1:
                                seconds = SafeValue.Integer(parts[0], 0);
                                break;
                        }
                        // The constructor normalises overflowing fields but throws
                        // ArgumentOutOfRangeException when the total exceeds TimeSpan's range; the
                        // catch reports that and returns zero.
                        time = new TimeSpan(days, hours, minutes, seconds, 0);
                        return time;
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    return default(TimeSpan);
                }
            }

            // Reached only when the colon split leaves no parts, as for a string of colons alone,
            // and time is then still zero.
            return time;
        }

        /// <summary>
        /// Converts a count in the given unit into a span. Ticks drops the fraction through the
        /// long cast, and weeks, months and years go through the fixed day constants, so 1.5 months
        /// is 45 days. Any unlisted enum value gives zero, and the From* calls throw
        /// OverflowException when the result leaves TimeSpan's range.
        /// </summary>
        public static TimeSpan TimeSpanFromInterval(double number, TimeSpanIntervals interval = TimeSpanIntervals.Seconds)
        {
            switch (interval)
            {
                case TimeSpanIntervals.Ticks:
                    return TimeSpan.FromTicks((long)number);
                case TimeSpanIntervals.Milliseconds:
                    return TimeSpan.FromMilliseconds(number);
                case TimeSpanIntervals.Seconds:
                    return TimeSpan.FromSeconds(number);
                case TimeSpanIntervals.Minutes:
                    return TimeSpan.FromMinutes(number);
                case TimeSpanIntervals.Hours:
                    return TimeSpan.FromHours(number);
                case TimeSpanIntervals.Days:
                    return TimeSpan.FromDays(number);
                case TimeSpanIntervals.Weeks:
                    return TimeSpan.FromDays(number * DAYS_PER_WEEK);
                case TimeSpanIntervals.Months:
                    return TimeSpan.FromDays(number * DAYS_PER_MONTH);
                case TimeSpanIntervals.Years:
                    return TimeSpan.FromDays(number * DAYS_PER_YEAR);
                default:
                    return default(TimeSpan);
            }
        }

        /// <summary>
        /// Keeps the wait convention that Timeout.Infinite (-1) means forever; with
        /// treatDefaultAsInfinite, 0 also means forever. Other negatives pass through as negative
        /// spans, e.g. -5 with Milliseconds gives -5 ms.
        /// </summary>
        public static TimeSpan TimeoutTimeSpanFromTimeout(int timeout, TimeSpanIntervals interval = TimeSpanIntervals.Milliseconds, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite && (timeout == default(int)))
            {
                return Timeout.InfiniteTimeSpan;
            }
            if (timeout == Timeout.Infinite)
            {
                return Timeout.InfiniteTimeSpan;
            }
            return TimeSpanFromInterval(timeout, interval);
        }

        /// <summary>
        /// Rewrites zero to infinite only when asked; every other value, including negatives, is
        /// returned as is.
        /// </summary>
        public static TimeSpan TimeoutTimeSpanFromTimespan(TimeSpan time, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite)
            {
                if (time == default(TimeSpan))
                {
                    return Timeout.InfiniteTimeSpan;
                }
            }

            return time;
        }

        /// <summary>
        /// Inverse of TimeoutTimeSpanFromTimeout, used as an extension method: zero (when the flag
        /// is set) and the infinite span map to -1, and anything else becomes a count of the given
        /// unit.
        /// </summary>
        public static int TimeoutFromTimespan(this TimeSpan time, TimeSpanIntervals interval = TimeSpanIntervals.Milliseconds, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite)
            {
                if (time == default(TimeSpan))
                {
                    return Timeout.Infinite;
                }
            }
            if (time == Timeout.InfiniteTimeSpan)
            {
                return Timeout.Infinite;
            }

            switch (interval)
            {
                case TimeSpanIntervals.Milliseconds:
                    // The casts truncate toward zero, so 1.9 seconds becomes 1 with the Seconds
                    // unit.
                    return (int)time.TotalMilliseconds;
                case TimeSpanIntervals.Seconds:
                    return (int)time.TotalSeconds;
                case TimeSpanIntervals.Minutes:
                    return (int)time.TotalMinutes;
                case TimeSpanIntervals.Hours:
                    return (int)time.TotalHours;
                case TimeSpanIntervals.Days:
                    return (int)time.TotalDays;
                case TimeSpanIntervals.Weeks:
                    // The cast binds before the division, so whole days are taken first and then
                    // divided with integer division: 20.9 days gives 20 / 7 = 2 weeks.
                    return (int)time.TotalDays / DAYS_PER_WEEK;
                case TimeSpanIntervals.Months:
                    return (int)time.TotalDays / DAYS_PER_MONTH;
                case TimeSpanIntervals.Years:
                    return (int)time.TotalDays / DAYS_PER_YEAR;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The first entry seeds the result even if it is null, and a later non-null entry then
        /// replaces it. Lifted comparisons against null are false, so nulls after the first real
        /// value never win, and null comes back only when all entries are null. Example: Max(null,
        /// 3s, null, 5s) is 5s. MinValue and MaxValue are compared as ordinary values here.
        /// </summary>
        public static TimeSpan? Max(params TimeSpan?[] values)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            TimeSpan? result = null;
            foreach (var value in values)
            {
                if (result.HasValue == false)
                {
                    result = value;
                    continue;
                }

                if (value > result)
                {
                    result = value;
                }
            }

            return result;
        }

        /// <summary>
        /// MinValue doubles as the "nothing chosen yet" marker, so a MinValue entry is never kept
        /// as the answer, and if every entry is MinValue the result is zero. Example: Max(MinValue,
        /// -4s) gives -4s.
        /// </summary>
        public static TimeSpan Max(params TimeSpan[] values)
        {
            if (values == null || values.Length == 0)
            {
                return DefaultValue;
            }

            var tMin = TimeSpan.MinValue;
            var result = tMin;
            foreach (var value in values)
            {
                if (result == tMin)
                {
                    result = value;
                    continue;
                }

                if (value > result)
                {
                    result = value;
                }
            }

            if (result == tMin)
            {
                return DefaultValue;
            }

            return result;
        }

        /// <summary>
        /// Mirrors the nullable Max with &lt; instead of &gt;; Min(null, 3s, 1s) gives 1s.
        /// </summary>
        public static TimeSpan? Min(params TimeSpan?[] values)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            TimeSpan? result = null;
            foreach (var value in values)
            {
                if (result.HasValue == false)
                {
                    result = value;
                    continue;
                }

                if (value < result)
                {
                    result = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Same pattern as the plain Max, with MaxValue as the marker: an all-MaxValue input gives
        /// zero, and Min(MaxValue, 9s) gives 9s.
        /// </summary>
        public static TimeSpan Min(params TimeSpan[] values)
        {
            if (values == null || values.Length == 0)
            {
                return DefaultValue;
            }

            var tMax = TimeSpan.MaxValue;
            var result = tMax;
            foreach (var value in values)
            {
                if (result == tMax)
                {
                    result = value;
                    continue;
                }

                if (value < result)
                {
                    result = value;
                }
            }

            if (result == tMax)
            {
                return DefaultValue;
            }

            return result;
        }

        /// <summary>
        /// The nullable overloads return null for missing or MinValue/MaxValue inputs, then defer
        /// to the plain overload with the same multiplier type.
        /// </summary>
        public static TimeSpan? Multiply(TimeSpan? value, int multiplier)
        {
            if (IsNull(value))
            {
                return null;
            }
            return Multiply(value.Value, multiplier);
        }

        public static TimeSpan? Multiply(TimeSpan? value, long multiplier)
        {
            if (IsNull(value))
            {
                return null;
            }
            return Multiply(value.Value, multiplier);
        }

        public static TimeSpan? Multiply(TimeSpan? value, float multiplier)
        {
            if (IsNull(value))
            {
                return null;
            }
            return Multiply(value.Value, multiplier);
        }

        public static TimeSpan? Multiply(TimeSpan? value, double multiplier)
        {
            if (IsNull(value))
            {
                return null;
            }
            return Multiply(value.Value, multiplier);
        }

        /// <summary>
        /// Multiplies through a double count of milliseconds, and the infinite span is returned
        /// unchanged whatever the multiplier. When the product leaves TimeSpan's range, the result
        /// saturates by the sign of value alone, so a positive value times a huge negative
        /// multiplier gives MaxValue.
        /// </summary>
        public static TimeSpan Multiply(this TimeSpan value, int multiplier)
        {
            if (value == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            try
            {
                return TimeSpan.FromMilliseconds(value.TotalMilliseconds * multiplier);
            }
            catch (OverflowException)
            {
                return value >= TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
            }
        }

        public static TimeSpan Multiply(TimeSpan value, long multiplier)
        {
            if (value == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            try
            {
                return TimeSpan.FromMilliseconds(value.TotalMilliseconds * multiplier);
            }
            catch (OverflowException)
            {
                return value >= TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
            }
        }

        /// <summary>
        /// Same as the int overload; the float multiplier is widened to double before the product.
        /// </summary>
        public static TimeSpan Multiply(TimeSpan value, float multiplier)
        {
            if (value == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            try
            {
                return TimeSpan.FromMilliseconds(value.TotalMilliseconds * multiplier);
            }
            catch (OverflowException)
            {
                return value >= TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
            }
        }

        public static TimeSpan Multiply(TimeSpan value, double multiplier)
        {
            if (value == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            try
            {
                return TimeSpan.FromMilliseconds(value.TotalMilliseconds * multiplier);
            }
            catch (OverflowException)
            {
                return value >= TimeSpan.Zero ? TimeSpan.MaxValue : TimeSpan.MinValue;
            }
        }

        /// <summary>
        /// Measures from date up to the current time that DateTimeUtility.GetNow supplies for that
        /// date; a date DateTimeUtility.IsNull rejects gives defaultTimeSpan instead.
        /// </summary>
        public static TimeSpan? GetTimeSpan(DateTime? date, TimeSpan? defaultTimeSpan = null)
        {
            if (DateTimeUtility.IsNull(date))
            {
                return defaultTimeSpan;
            }

            return GetTimeSpan(date.Value, DateTimeUtility.GetNow(date), defaultTimeSpan);
        }

        /// <summary>
        /// Returns defaultTimeSpan if either date is rejected by DateTimeUtility.IsNull; otherwise
        /// the result is maxDate minus minDate.
        /// </summary>
        public static TimeSpan? GetTimeSpan(DateTime? minDate, DateTime? maxDate, TimeSpan? defaultTimeSpan = null)
        {
            if (DateTimeUtility.IsNull(minDate))
            {
                return defaultTimeSpan;
            }

            if (DateTimeUtility.IsNull(maxDate))
            {
                return defaultTimeSpan;
            }

            return GetTimeSpan(minDate.Value, maxDate.Value);
        }

        public static TimeSpan GetTimeSpan(DateTime date)
        {
            return GetTimeSpan(date, DateTimeUtility.GetNow(date));
        }

        /// <summary>
        /// DateTime subtraction ignores Kind, so minDate goes through ConvertToKind with maxDate's
        /// Kind first. The result is positive when minDate is earlier, e.g. 10:00 to 10:05 gives 5
        /// minutes.
        /// </summary>
        public static TimeSpan GetTimeSpan(DateTime minDate, DateTime maxDate)
        {
            var minDateConverted = DateTimeUtility.ConvertToKind(minDate, maxDate.Kind);
            return maxDate - minDateConverted;
        }

        /// <summary>
        /// A rejected date or a missing budget gives zero, not the full budget.
        /// </summary>
        public static TimeSpan GetTimeSpanRemaining(DateTime? focalDate, TimeSpan? maxTimeout)
        {
            if (DateTimeUtility.IsNull(focalDate))
            {
                return DefaultValue;
            }
            if (maxTimeout.HasValue == false)
            {
                return DefaultValue;
            }
            return GetTimeSpanRemaining(focalDate.Value, maxTimeout.Value);
        }

        /// <summary>
        /// Budget left since focalDate. Started 3s ago with a 10s budget gives 7s; started 15s ago
        /// gives -5s, since nothing clamps here.
        /// </summary>
        public static TimeSpan GetTimeSpanRemaining(DateTime focalDate, TimeSpan maxTimeout)
        {
            return maxTimeout - GetTimeSpan(focalDate);
        }

        /// <summary>
        /// Infinite budgets, and zero budgets when the flag is set, return the infinite span before
        /// any date math. A null maxTimeout fails both checks and comes back as zero through
        /// GetTimeSpanRemaining.
        /// </summary>
        public static TimeSpan GetTimeoutRemaining(DateTime? focalDate, TimeSpan? maxTimeout, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite)
            {
                if (maxTimeout == default(TimeSpan))
                {
                    return Timeout.InfiniteTimeSpan;
                }
            }

            if (maxTimeout == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            var t = GetTimeSpanRemaining(focalDate, maxTimeout);

            // These resolve to the non-nullable Min and Max: the remaining time is capped at
            // MaxTimeout (about 24.8 days) and floored at zero, so an overdue -5s becomes zero.
            return Max(MinTimeout, Min(MaxTimeout, t));
        }

        /// <summary>
        /// Same steps as the nullable overload, without the null checks on its inputs.
        /// </summary>
        public static TimeSpan GetTimeoutRemaining(DateTime focalDate, TimeSpan maxTimeout, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite)
            {
                if (maxTimeout == default(TimeSpan))
                {
                    return Timeout.InfiniteTimeSpan;
                }
            }

            if (maxTimeout == Timeout.InfiniteTimeSpan)
            {
                return Timeout.InfiniteTimeSpan;
            }

            var t = GetTimeSpanRemaining(focalDate, maxTimeout);

            return Max(MinTimeout, Min(MaxTimeout, t));
        }

        /// <summary>
        /// A rejected date or an infinite budget means never expired, and a missing budget is
        /// treated as zero, which with treatDefaultAsInfinite also means never expired. The budget
        /// is then clamped into MinTimeout..MaxTimeout before DateTimeUtility.IsExpired decides, so
        /// a negative budget acts as zero.
        /// </summary>
        public static bool IsTimeoutExpired(DateTime? focalDate, TimeSpan? maxTimeout, bool treatDefaultAsInfinite = false)
        {
            if (DateTimeUtility.IsNull(focalDate))
            {
                return false;
            }

            if (maxTimeout == Timeout.InfiniteTimeSpan)
            {
                return false;
            }

            if (maxTimeout.HasValue == false)
            {
                maxTimeout = DefaultValue;
            }

            if (treatDefaultAsInfinite)
            {
                if (maxTimeout == default(TimeSpan))
                {
                    return false;
                }
            }

            if (maxTimeout < MinTimeout)
            {
                maxTimeout = MinTimeout;
            }
            if (maxTimeout > MaxTimeout)
            {
                maxTimeout = MaxTimeout;
            }

            return DateTimeUtility.IsExpired(focalDate, maxTimeout);
        }

        /// <summary>
        /// Same rules as the nullable overload, but the infinity checks run before the date check.
        /// </summary>
        public static bool IsTimeoutExpired(DateTime focalDate, TimeSpan maxTimeout, bool treatDefaultAsInfinite = false)
        {
            if (treatDefaultAsInfinite)
            {
                if (maxTimeout == default(TimeSpan))
                {
                    return false;
                }
            }

            if (maxTimeout == Timeout.InfiniteTimeSpan)
            {
                return false;
            }

            if (DateTimeUtility.IsNull(focalDate))
            {
                return false;
            }

            if (maxTimeout < MinTimeout)
            {
                maxTimeout = MinTimeout;
            }
            if (maxTimeout > MaxTimeout)
            {
                maxTimeout = MaxTimeout;
            }

            return DateTimeUtility.IsExpired(focalDate, maxTimeout);
        }
    }
}
