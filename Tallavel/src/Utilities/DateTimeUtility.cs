/*
 * Static helpers for DateTime values: conversion to and from microsecond counts since ChromeEpoch,
 * seconds since UnixEpoch, and Win32 FILETIME structures through Kernel32 calls; Kind handling;
 * and comparison, range, expiry, min/max and arithmetic helpers. Most DateTime? overloads handle
 * null and then forward to the DateTime overload. Comparisons convert the second value to the
 * first value's Kind with ConvertToKind before comparing ticks, and the range, expiry and min/max
 * helpers are built on CompareDateTimes. IsNull treats DateTime.MinValue and DateTime.MaxValue as
 * empty, and Add clamps to them instead of throwing on overflow.
 */
using Tallavel.Utilities.Api;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Tallavel.Utilities
{
    public static class DateTimeUtility
    {

        /// <summary>
        /// Win32 conversions between FILETIME and SYSTEMTIME. They return false on failure and fill
        /// the output structure on success.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool FileTimeToSystemTime(ref Filetime fileTime, ref Systemtime systemTime);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool SystemTimeToFileTime([In] ref Systemtime lpSystemTime, out Filetime lpFileTime);

        /// <summary>
        /// Win32 comparison of two FILETIME values, returning -1, 0 or 1.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int CompareFileTime([In] ref Filetime lpFileTime1, [In] ref Filetime lpFileTime2);

        public static DateTime FromChromeTime(Int64 chromeTime)
        {
            double milliseconds;
            DateTime date;

            try
            {
                // The input counts microseconds, so dividing by 1000 gives milliseconds: 1,000,000
                // becomes 1000 ms, which is one second after ChromeEpoch.
                milliseconds = chromeTime / 1000.0;

                date = ChromeEpoch;

                date = date.AddMilliseconds(milliseconds);
            }
            catch(Exception ex)
            {
                // AddMilliseconds throws for results outside the DateTime range. The failure is
                // reported through telemetry and the current local time is returned instead of the
                // exception propagating.
                TelemetryApi.Instance.SendException(ex);

                return DateTime.Now;
            }

            return date;
        }

        public static Int64 ToChromeTime(DateTime date)
        {
            // Local values are shifted to UTC first. Unspecified values are taken as already UTC,
            // because ConvertToKind leaves them alone.
            DateTime utcDate = ConvertToKind(date, DateTimeKind.Utc);

            // Takes milliseconds since the epoch times 1000, truncated toward zero by the cast,
            // which mirrors FromChromeTime: one second after ChromeEpoch gives 1,000,000.
            return (long)((utcDate - ChromeEpoch).TotalMilliseconds * 1000);
        }

        public static DateTime FromUnixTime(Int64 unixTime)
        {
            // AddSeconds throws ArgumentOutOfRangeException for counts that land outside the
            // DateTime range, and nothing here catches it.
            return UnixEpoch.AddSeconds(unixTime);
        }

        public static Int64 ToUnixTime(DateTime date)
        {
            // The cast truncates any fractional seconds toward zero.
            return (long)TimeSpanUtility.GetTimeSpan(UnixEpoch, date).TotalSeconds;
        }

        public static bool IsNull(DateTime? value)
        {
            return value == null || IsNull(value.Value);
        }

        public static bool IsNull(DateTime value)
        {
            // Both extremes count as empty, so callers can use either as a no-value marker. Kind
            // plays no part, since CompareTo looks at ticks only.
            return CompareDateTimes(value, DateTime.MinValue) == 0 || CompareDateTimes(value, DateTime.MaxValue) == 0;
        }

        public static DateTime IfNull(params DateTime?[] values)
        {
            if(values == null || values.Length == 0)
            {
                return default(DateTime);
            }

            // Returns the first entry that is neither null nor MinValue/MaxValue; for (null,
            // DateTime.MinValue, d) that is d. When every entry is empty the result is
            // default(DateTime), which equals MinValue.
            foreach(DateTime? value in values)
            {
                if(!IsNull(value))
                {
                    return value.Value;
                }
            }

            return default(DateTime);
        }

        public static DateTime GetNow(DateTime? reference)
        {
            if(reference.HasValue)
            {
                return GetNow(reference.Value);
            }
            else
            {
                // With no reference value the local clock is used.
                return DateTime.Now;
            }
        }

        public static DateTime GetNow(DateTime reference)
        {
            return GetNow(reference.Kind);
        }

        public static DateTime GetNow(DateTimeKind kind)
        {
            // Only a Utc kind yields UtcNow. Local and Unspecified both get local time.
            if(kind == DateTimeKind.Utc)
            {
                return DateTime.UtcNow;
            }
            else
            {
                return DateTime.Now;
            }
        }

        public static DateTime ConvertToStartTime(DateTime date)
        {
            // Midnight of the same day; Date keeps the input Kind.
            return date.Date;
        }

        public static DateTime ConvertToEndTime(DateTime date)
        {
            // The constructor drops sub-millisecond ticks and always yields Kind Unspecified,
            // whatever the input Kind was.
            return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);
        }

        public static DateTime? ConvertToKind(DateTime? date, DateTimeKind kind)
        {
            if(date != null)
            {
                return ConvertToKind(date.Value, kind);
            }
            else
            {
                return null;
            }
        }

        public static DateTime ConvertToKind(DateTime date, DateTimeKind kind)
        {
            // Only Local-to-Utc and Utc-to-Local are real conversions; an Unspecified target or an
            // Unspecified source passes through unchanged. ToUniversalTime would treat an
            // Unspecified value as local, so skipping it keeps such values as they are. Example:
            // 10:00 Local at UTC+2 converted to Utc gives 08:00 Utc.
            switch(kind)
            {
                case DateTimeKind.Unspecified:
                default:
                    return date;
                case DateTimeKind.Utc:
                    switch(date.Kind)
                    {
                        case DateTimeKind.Unspecified:
                        case DateTimeKind.Utc:
                        default:
                            return date;
                        case DateTimeKind.Local:
                            return date.ToUniversalTime();
                    }
                case DateTimeKind.Local:
                    switch(date.Kind)
                    {
                        case DateTimeKind.Unspecified:
                        case DateTimeKind.Local:
                        default:
                            return date;
                        case DateTimeKind.Utc:
                            return date.ToLocalTime();
                    }
            }
        }

        public static int CompareDatesOnly(DateTime? test1, DateTime? test2)
        {
            // Null sorts before any value and two nulls are equal. CompareDateTimes uses the same
            // ordering for nulls.
            if(test1 != null)
            {
                if(test2 != null)
                {
                    return CompareDatesOnly(test1.Value, test2.Value);
                }
                else
                {
                    return 1;
                }
            }
            else if(test2 != null)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public static int CompareDatesOnly(DateTime test1, DateTime test2)
        {
            // test2 is moved into test1's Kind before both are cut to their calendar day, so the
            // day boundary used is the one for test1's Kind.
            return test1.Date.CompareTo(ConvertToKind(test2, test1.Kind).Date);
        }

        public static int CompareDateTimes(DateTime? test1, DateTime? test2, TimeSpan allowableDelta = default(TimeSpan))
        {
            if(test1 != null)
            {
                if(test2 != null)
                {
                    return CompareDateTimes(test1.Value, test2.Value, allowableDelta);
                }
                else
                {
                    return 1;
                }
            }
            else if(test2 != null)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public static int CompareDateTimes(DateTime test1, DateTime test2, TimeSpan allowableDelta = default(TimeSpan))
        {
            // CompareTo looks only at ticks, so converting test2 to test1's Kind is what makes a
            // Utc value and a Local value comparable.
            int comparison = test1.CompareTo(ConvertToKind(test2, test1.Kind));

            // A zero (default) delta means an exact comparison.
            if(comparison == 0 || allowableDelta == default(TimeSpan))
            {
                return comparison;
            }

            // Differences strictly below the delta count as equal. With a 1 s delta, 10:00:00.400
            // against 10:00:00 gives 0, while a gap of exactly 1 s keeps the original sign.
            if(TimeSpanUtility.Abs(TimeSpanUtility.GetTimeSpan(test2, test1)) < allowableDelta)
            {
                return 0;
            }

            return comparison;
        }

        public static bool IsBetweenDateTimes(DateTime? test, TimeSpan time, DateTime testMaximum)
        {
            return test != null && IsBetweenDateTimes(test.Value, time, testMaximum);
        }

        public static bool IsBetweenDateTimes(DateTime? test, DateTime testMinimum, TimeSpan time)
        {
            return test != null && IsBetweenDateTimes(test.Value, testMinimum, time);
        }

        public static bool IsBetweenDateTimes(DateTime? test, DateTime? testMinimum, DateTime? testMaximum)
        {
            return test != null && IsBetweenDateTimes(test.Value, testMinimum, testMaximum);
        }

        public static bool IsBetweenDateTimes(DateTime test, TimeSpan time, DateTime testMaximum)
        {
            // Builds the window that ends at testMaximum and starts time earlier. Add clamps
            // instead of throwing when that start would fall before MinValue.
            return IsBetweenDateTimes(test, Add(testMaximum, -time), testMaximum);
        }

        public static bool IsBetweenDateTimes(DateTime test, DateTime testMinimum, TimeSpan time)
        {
            // Builds the window that starts at testMinimum and ends time later, with the end
            // clamped at MaxValue by Add.
            return IsBetweenDateTimes(test, testMinimum, Add(testMinimum, time));
        }

        public static bool IsBetweenDateTimes(DateTime test, DateTime? testMinimum = default(DateTime?), DateTime? testMaximum = default(DateTime?))
        {
            // Both bounds are inclusive and a null bound is open, so with no bounds every value
            // counts as between. The nullable overloads return false for a null test value.
            if(testMinimum != null)
            {
                if(CompareDateTimes(test, testMinimum.Value) < 0)
                {
                    return false;
                }
            }
            
            if(testMaximum != null)
            {
                if(CompareDateTimes(test, testMaximum.Value) > 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsExpired(DateTime? date, TimeSpan? time = default(TimeSpan?))
        {
            if(time == null)
            {
                // A null span means no grace period.
                time = TimeSpan.Zero;
            }

            return IsExpired(date, time.Value);
        }

        public static bool IsExpired(DateTime? date, TimeSpan time = default(TimeSpan))
        {
            // A null date is never expired.
            return date != null && IsExpired(date.Value, time);
        }

        public static bool IsExpired(DateTime date)
        {
            return IsExpired(date, TimeSpan.Zero);
        }

        public static bool IsExpired(DateTime date, TimeSpan time = default(TimeSpan))
        {
            // A date is expired when the clock, read in the date's Kind through GetNow, is
            // strictly after the date plus time. For 12:00 with 30 minutes, 12:30:00 is not
            // expired and 12:30:01 is. Because Add clamps, a span that reaches MaxValue never
            // expires.
            return DateTimeUtility.CompareDateTimes(DateTimeUtility.GetNow(date), Add(date, time)) > 0;
        }

        public static bool IsToday(DateTime? date)
        {
            return IsDayFromToday(date, 0);
        }

        public static bool IsToday(DateTime date)
        {
            return IsDayFromToday(date, 0);
        }

        public static bool IsDayFromToday(DateTime? date, int daysFromToday)
        {
            return date != null && IsDayFromToday(date.Value, daysFromToday);
        }

        public static bool IsDayFromToday(DateTime date, int daysFromToday)
        {
            // Today is taken in the same Kind as date, so a Utc date is checked against the UTC
            // calendar day.
            DateTime dateFromToday = GetNow(date).Date;

            // daysFromToday shifts today: 0 means today, -1 yesterday and 1 tomorrow.
            return DateTimeUtility.CompareDatesOnly(dateFromToday.AddDays(daysFromToday), date.Date) == 0;
        }
        
        public static DateTime? Add(DateTime? date, TimeSpan time)
        {
            // IsNull also treats MinValue and MaxValue as empty, so those inputs yield null rather
            // than a shifted value.
            if(IsNull(date))
            {
                return null;
            }
            else
            {
                return Add(date.Value, time);
            }
        }

        public static DateTime Add(DateTime date, TimeSpan time)
        {
            try
            {
                // DateTime.Add throws when the result leaves the DateTime range. The result is
                // clamped instead: to MaxValue for a positive span and to MinValue otherwise, so
                // MaxValue plus one day stays MaxValue.
                return date.Add(time);
            }
            catch(ArgumentOutOfRangeException ex)
            {
                if(time > TimeSpan.Zero)
                {
                    return DateTime.MaxValue;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        public static DateTime? Max(params DateTime?[] values)
        {
            if(values == null || values.Length == 0)
            {
                return null;
            }

            // The first entry seeds the result even if it is null. Later entries replace it only
            // when strictly later, and because null compares below any value, a null never
            // displaces a value. An array holding only nulls gives null.
            DateTime? max = null;
            
            foreach(DateTime? value in values)
            {
                if(max == null)
                {
                    max = value;
                }
                else
                {
                    if(CompareDateTimes(value, max) > 0)
                    {
                        max = value;
                    }
                }
            }

            return max;
        }

        public static DateTime Max(params DateTime[] values)
        {
            DateTime defVal = DateTime.MinValue;

            if(values == null || values.Length == 0)
            {
                return defVal;
            }

            // MinValue doubles as the nothing-yet marker, so a MinValue entry is simply replaced
            // by the next entry. An empty or null array yields MinValue.
            DateTime max = defVal;
            foreach(DateTime value in values)
            {
                if(max == defVal)
                {
                    max = value;
                }
                else
                {
                    if(CompareDateTimes(value, max) > 0)
                    {
                        max = value;
                    }
                }
            }

            return max;
        }

        public static DateTime? Min(params DateTime?[] values)
        {
            if(values == null || values.Length == 0)
            {
                return null;
            }

            // Uses the same seeding as the nullable Max, but keeps the earlier value by
            // CompareDateTimes.
            DateTime? min = null;
            
            foreach(DateTime? value in values)
            {
                if(min == null)
                {
                    min = value;
                }
                else
                {
                    if(CompareDateTimes(value, min) < 0)
                    {
                        min = value;
                    }
                }
            }

            return min;
        }

        public static DateTime Min(params DateTime[] values)
        {
            DateTime defVal = DateTime.MaxValue;

            if(values == null || values.Length == 0)
            {
                return defVal;
            }

            // MaxValue serves as the nothing-yet marker, and an empty or null array yields
            // MaxValue.
            DateTime min = defVal;
            foreach(DateTime value in values)
            {
                if(min == defVal)
                {
                    min = value;
                }
                else
                {
                    if(CompareDateTimes(value, min) < 0)
                    {
                        min = value;
                    }
                }
            }

            return min;
        }

        public static DateTime FromFileTime(Filetime fileTime)
        {
            // Joins the two 32-bit halves into one 64-bit count of 100-nanosecond intervals. The
            // uint casts stop the signed int fields from sign-extending, so high 1 and low -1 give
            // 4294967296 + 4294967295 = 8589934591. DateTime.FromFileTime returns local time.
            return DateTime.FromFileTime(((long)(uint)fileTime.DwHighDateTime << 32) + (uint)fileTime.DwLowDateTime);
        }

        public static Filetime ToFileTime(DateTime datetime)
        {
            // The value is moved to UTC and then copied field by field into a SYSTEMTIME.
            // Sub-millisecond ticks are lost, DayOfWeek stays 0, and an Unspecified value is used
            // as if it were UTC.
            datetime = ConvertToKind(datetime, DateTimeKind.Utc);
            Systemtime systemTime = new Systemtime()
            {
                Year = (short)datetime.Year,
                Month = (short)datetime.Month,
                Day = (short)datetime.Day,
                Hour = (short)datetime.Hour,
                Minute = (short)datetime.Minute,
                Second = (short)datetime.Second,
                Milliseconds = (short)datetime.Millisecond
            };

            Filetime convertedFileTime;

            SystemTimeToFileTime(ref systemTime, out convertedFileTime);

            return convertedFileTime;
        }

        /// <summary>
        /// Epoch for FromChromeTime and ToChromeTime; it coincides with the Windows FILETIME epoch.
        /// </summary>
        public static DateTime ChromeEpoch { get; } = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static DateTime UnixEpoch { get; } = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string ToIso8601(DateTime? value)
        {
            // Null, MinValue and MaxValue all give null.
            if(IsNull(value))
            {
                return null;
            }
            else
            {
                return ToIso8601(value.Value);
            }
        }

        public static string ToIso8601(DateTime value)
        {
            // The round-trip format carries the Kind: a Utc value ends in Z, a Local value carries
            // its offset, and an Unspecified value has neither.
            return value.ToString("o");
        }

        /// <summary>
        /// Mirrors the Win32 FILETIME layout: the low half first, then the high half, of a
        /// 100-nanosecond count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Filetime
        {
            public int DwLowDateTime;
            public int DwHighDateTime;
        }

        /// <summary>
        /// The sequential layout must keep the Win32 SYSTEMTIME field order, including DayOfWeek
        /// between Month and Day, or the native calls read the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Systemtime
        {
            public short Year;
            public short Month;
            public short DayOfWeek;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short Milliseconds;
        }
    }
}
