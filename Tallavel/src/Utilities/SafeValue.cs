/*
 * Converts loosely typed values, such as database fields, configuration text or boxed numbers,
 * into numbers, booleans, dates, time spans, GUIDs, network addresses, URIs, versions, types,
 * assemblies and enums, catching conversion failures and returning a caller-supplied default
 * instead. Most targets come as a pair: the Nullable form does the work and returns its default
 * (null unless given) for null, DBNull or unconvertible input, and the plain form calls it and
 * substitutes its own default for a null result. Most caught exceptions are passed to
 * TelemetryApi.Instance.SendException before falling back. Generic chooses a converter from a
 * run-time Type, and the Type, AssemblyName and Assembly converters call one another to resolve
 * names.
 */
#region Using Directives
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using Tallavel.Utilities.Api;
#endregion

namespace Tallavel.Utilities
{
    #region Class Definition
    public static class SafeValue
    {
        #region Defaults
        public static readonly string DefaultString = string.Empty;

        /// <summary>
        /// Numeric defaults are const because optional-parameter defaults must be compile-time
        /// constants, as Short and Integer below use them; the Guid and reference-typed defaults
        /// are static readonly instead.
        /// </summary>
        public const short DEFAULT_SHORT = 0;
        public const ushort DEFAULT_U_SHORT = 0;
        public const int DEFAULT_INTEGER = 0;
        public const uint DEFAULT_U_INTEGER = 0;
        public const long DEFAULT_LONG = 0;
        public const ulong DEFAULT_U_LONG = 0;
        public const float DEFAULT_FLOAT = 0;
        public const double DEFAULT_DOUBLE = 0;
        public const decimal DEFAULT_DECIMAL = 0m;
        /// <summary>
        /// Equal to Guid.Empty, the all-zero GUID.
        /// </summary>
        public readonly static Guid DefaultGuid = default(Guid);
        public readonly static IPAddress DefaultIpAddress = null;
        public readonly static PhysicalAddress DefaultPhysicalAddress = null;
        public readonly static Uri DefaultUri = null;
        public readonly static Version DefaultVersion = null;
        public readonly static Version VersionZero = new Version(0, 0, 0, 0);
        public readonly static Type DefaultType = null;
        public readonly static AssemblyName DefaultAssemblyName = null;
        /// <summary>
        /// NullableType and NullableAssembly compare lookup results against these null defaults to
        /// decide whether a name resolved.
        /// </summary>
        public readonly static Assembly DefaultAssembly = null;
        #endregion


        #region Non-Converting Methods
        /// <summary>
        /// DBNull.Value counts as null, so an ADO.NET field with no data takes the default path in
        /// every converter that starts with this check.
        /// </summary>
        public static bool IsNull(this object value)
        {
            return (value == null || value == DBNull.Value);
        }

        /// <summary>
        /// Perform ReferenceEquals comparison.
        /// </summary>
        public static bool ReferenceEquals(object value1, object value2)
        {
            // Both parameters are typed object, so == compares references and ignores any Equals
            // override; unqualified ReferenceEquals calls inside this class bind here rather than
            // to object.ReferenceEquals.
            return (value1 == value2);
        }
        #endregion


        #region Convert To Bool
        /// <summary>
        /// Calls NullableBool without a default, so a null result means "not convertible" and
        /// defaultValue is substituted here.
        /// </summary>
        public static bool Bool(object value, bool defaultValue = default(bool))
        {
            bool? valueOr = SafeValue.NullableBool(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Strings get a lenient reading (true/false, yes/no, ok/cancel, then integers); other
        /// values go through Convert.ToBoolean.
        /// </summary>
        public static bool? NullableBool(this object value, bool? defaultValue = default(bool?))
        {
            if(IsNull(value)) return defaultValue;
            if(value is string)
            {
                // Trimming lets " True " parse; lowering also makes the later comparisons
                // case-insensitive twice over, which is harmless.
                string text = ((string)value).ToLower().Trim();
                try
                {
                    return bool.Parse(text);
                }
                catch(Exception)
                {
                    // Reached when bool.Parse rejects the text; a blank string returns
                    // defaultValue before any word or number is tried.
                    if(string.IsNullOrEmpty(text))
                        return defaultValue;
                    if(string.Compare(text, "YES", true) == 0)
                        return true;
                    if(string.Compare(text, "NO", true) == 0)
                        return false;
                    if(string.Compare(text, "OK", true) == 0)
                        return true;
                    if(string.Compare(text, "CANCEL", true) == 0)
                        return false;

                    // Falls back to NullableInteger, which tries decimal then hex: "1" gives true,
                    // "0" false, "ff" is hex 255 and gives true; text that is neither reports an
                    // exception there and returns null, so defaultValue is returned below.
                    int? bitValue = SafeValue.NullableInteger(text);
                    if(bitValue.HasValue)
                        return bitValue != 0;
                }
            }
            else
            {
                try
                {
                    // Numeric types convert as nonzero-is-true, so 0 gives false and 2.5 gives
                    // true; a type without IConvertible throws and is reported.
                    return Convert.ToBoolean(value);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            // Reached for strings that matched no accepted form and for failed non-string
            // conversions.
            return defaultValue;
        }
        #endregion


        #region Convert To DateTime
        /// <summary>
        /// Defaults to DateTimeKind.Local, so callers wanting UTC or unspecified results must pass
        /// kind explicitly.
        /// </summary>
        public static DateTime DateTime(object value, System.Globalization.DateTimeStyles style = DateTimeStyles.None, DateTimeKind kind = DateTimeKind.Local, DateTime defaultValue = default(DateTime))
        {
            DateTime? valueOr = SafeValue.NullableDateTime(value, style, kind);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        public static DateTime? NullableDateTime(object value, System.Globalization.DateTimeStyles style = DateTimeStyles.None, DateTimeKind kind = DateTimeKind.Local, DateTime? defaultValue = default(DateTime?))
        {
            // Every successful path passes its result through DateTimeUtility.ConvertToKind with
            // the requested kind.
            if(IsNull(value)) return defaultValue;
            if(value is string)
            {
                try
                {
                    // A null format provider makes DateTime.Parse use the current culture, so
                    // "03/04/2020" can mean March or April depending on the thread's culture.
                    return DateTimeUtility.ConvertToKind(System.DateTime.Parse((string)value, null, style), kind);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            // Both non-strings and strings that failed above reach this step, so a bad string is
            // tried twice and can report two exceptions; Convert.ToDateTime returns a DateTime
            // unchanged and throws for numeric types.
            try
            {
                return DateTimeUtility.ConvertToKind(Convert.ToDateTime(value), kind);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// default(DateTime) equals MinValue, so an unassigned DateTime also counts as empty.
        /// </summary>
        public static bool DateTimeIsNullOrEmpty(DateTime value)
        {
            return (value == System.DateTime.MinValue || value == System.DateTime.MaxValue);
        }
        #endregion


        #region Convert To TimeSpan
        public static TimeSpan TimeSpan(object value, TimeSpan defaultValue = default(TimeSpan))
        {
            TimeSpan? valueOr = SafeValue.NullableTimeSpan(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Only TimeSpan instances and strings convert; any other type, such as an integer tick
        /// count, returns defaultValue without being reported.
        /// </summary>
        public static TimeSpan? NullableTimeSpan(object value, TimeSpan? defaultValue = default(TimeSpan?))
        {
            if(IsNull(value)) return defaultValue;
            if(value is System.TimeSpan)
            {
                return (TimeSpan)value;
            }

            if(!(value is string))
                return defaultValue;

            try
            {
                // Parses in the current culture; "01:30:00" gives 1.5 hours and "2.03:00:00" gives
                // 2 days 3 hours.
                return System.TimeSpan.Parse((string)value);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Unlike DateTimeIsNullOrEmpty, a zero-length span counts as empty as well as the two
        /// extremes.
        /// </summary>
        public static bool TimeSpanIsNullOrEmpty(TimeSpan value)
        {
            return (value == System.TimeSpan.Zero || value == System.TimeSpan.MinValue || value == System.TimeSpan.MaxValue);
        }
        #endregion


        #region Convert To String
        public static string String(object value, string defaultValue = default(string))
        {
            // The final ?? string.Empty means the result is non-null even when both conversion and
            // defaultValue give null.
            return (SafeValue.NullableString(value) ?? defaultValue) ?? string.Empty;
        }

        public static string NullableString(object value, string defaultValue = default(string))
        {
            if(IsNull(value)) return defaultValue;
            // Strings are returned as-is, so an empty string stays empty and is not replaced by
            // defaultValue.
            if(value is string) return (string)value;

            try
            {
                // Convert.ToString formats with the current culture; an empty result from a
                // non-string, such as a StringBuilder holding nothing, falls back to defaultValue.
                string text = Convert.ToString(value);
                if(string.IsNullOrEmpty(text))
                    text = defaultValue;
                return text;
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
            return defaultValue;
        }
        #endregion


        #region Convert To Short
        public static short Short(object value, short defaultValue = DEFAULT_SHORT)
        {
            short? valueOr = SafeValue.NullableShort(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Same two-step pattern as the other integer converters: decimal conversion first, then,
        /// for strings only, a hex parse; the first failure is not reported, only the second.
        /// </summary>
        public static short? NullableShort(object value, short? defaultValue = default(short?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                // Convert.ToInt16 rounds fractional values to the nearest even integer (2.5 gives
                // 2) and throws on overflow, e.g. 70000; overflowing non-strings return
                // defaultValue.
                return Convert.ToInt16(value);
            }
            catch(Exception)
            {
                if(!(value is string))
                    return defaultValue;

                try
                {
                    // Only reached when decimal parsing failed, so "10" stays decimal ten; "1A"
                    // becomes 26 and "FFFF" becomes -1 because hex parsing of signed types uses
                    // two's complement. A "0x" prefix is not accepted.
                    return Int16.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To UShort
        public static ushort UShort(object value, ushort defaultValue = DEFAULT_U_SHORT)
        {
            ushort? valueOr = SafeValue.NullableUShort(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Extension method, callable as value.NullableUShort(); the hex fallback reads "FFFF" as
        /// 65535.
        /// </summary>
        public static ushort? NullableUShort(this object value, ushort? defaultValue = default(ushort?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToUInt16(value);
            }
            catch(Exception)
            {
                if(!(value is string))
                    return defaultValue;

                try
                {
                    return UInt16.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Integer
        public static int Integer(object value, int defaultValue = DEFAULT_INTEGER)
        {
            int? valueOr = SafeValue.NullableInteger(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// NullableBool relies on this for its integer fallback, so changing the hex step changes
        /// which strings count as true.
        /// </summary>
        public static int? NullableInteger(this object value, int? defaultValue = default(int?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToInt32(value);
            }
            catch(Exception)
            {
                if(!(value is string))
                    return defaultValue;

                try
                {
                    // "FFFFFFFF" fails decimal parsing with overflow and then hex-parses to -1.
                    return Int32.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To UInteger
        public static uint UInteger(object value, uint defaultValue = DEFAULT_U_INTEGER)
        {
            uint? valueOr = SafeValue.NullableUInteger(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// "FFFFFFFF" hex-parses to 4294967295 here; negative decimal input such as -1 overflows
        /// and returns defaultValue.
        /// </summary>
        public static uint? NullableUInteger(this object value, uint? defaultValue = default(uint?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToUInt32(value);
            }
            catch(Exception)
            {
                if(!(value is string))
                    return defaultValue;

                try
                {
                    return UInt32.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Long
        public static long Long(object value, long defaultValue = DEFAULT_LONG)
        {
            long? valueOr = SafeValue.NullableLong(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Same pattern at 64 bits; "7FFFFFFFFFFFFFFF" hex-parses to long.MaxValue.
        /// </summary>
        public static long? NullableLong(this object value, long? defaultValue = default(long?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToInt64(value);
            }
            catch(Exception)
            {
                if(!(value is string))
                    return defaultValue;

                try
                {
                    // Whitespace around the digits is allowed by NumberStyles.HexNumber, so " ff "
                    // gives 255.
                    return Int64.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To ULong
        public static ulong ULong(object value, ulong defaultValue = DEFAULT_U_LONG)
        {
            ulong? valueOr = SafeValue.NullableULong(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Unlike the other integer converters, this one reports the first failure too, so a hex
        /// string such as "FF" sends two reports only if both steps fail, and one when the hex step
        /// succeeds.
        /// </summary>
        public static ulong? NullableULong(this object value, ulong? defaultValue = default(ulong?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToUInt64(value);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                if(!(value is string))
                    return defaultValue;

                try
                {
                    return UInt64.Parse((string)value, NumberStyles.HexNumber);
                }
                catch(Exception ex2)
                {
                    TelemetryApi.Instance.SendException(ex2);
                }
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Decimal
        public static decimal Decimal(object value, decimal defaultValue = DEFAULT_DECIMAL)
        {
            decimal? valueOr = SafeValue.NullableDecimal(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// No hex fallback for decimal, float or double: strings go through Convert, which uses the
        /// current culture, so "1,5" may fail or succeed depending on the decimal separator.
        /// </summary>
        public static decimal? NullableDecimal(object value, decimal? defaultValue = default(decimal?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToDecimal(value);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Float
        public static float Float(object value, float defaultValue = DEFAULT_FLOAT)
        {
            float? valueOr = SafeValue.NullableFloat(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        public static float? NullableFloat(object value, float? defaultValue = default(float?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                // Single precision keeps about seven significant digits, so 16777217 becomes
                // 16777216.
                return Convert.ToSingle(value);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Double
        public static double Double(object value, double defaultValue = DEFAULT_DOUBLE)
        {
            double? valueOr = SafeValue.NullableDouble(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        public static double? NullableDouble(this object value, double? defaultValue = default(double?))
        {
            if(IsNull(value)) return defaultValue;
            try
            {
                return Convert.ToDouble(value);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Guid
        public static Guid Guid(object value, Guid defaultValue = default(Guid))
        {
            Guid? valueOr = SafeValue.NullableGuid(value);
            return (valueOr.HasValue) ? valueOr.Value : defaultValue;
        }

        /// <summary>
        /// Extension method; a boxed Guid passes through, anything else is turned into text and
        /// parsed.
        /// </summary>
        public static Guid? NullableGuid(this object value, Guid? defaultValue = default(Guid?))
        {
            if(IsNull(value)) return defaultValue;
            if(value is System.Guid)
            {
                return (Guid)value;
            }

            // String never returns null, so the empty check also covers values whose text form is
            // blank.
            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // The Guid constructor accepts the common formats, such as 32 digits, hyphenated,
                // or wrapped in braces or parentheses.
                return new Guid(text);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To IPAddress
        public static IPAddress IpAddress(this object value, IPAddress defaultValue = null)
        {
            return (SafeValue.NullableIpAddress(value) ?? defaultValue);
        }

        /// <summary>
        /// An existing IPAddress is returned as the same instance; other values are formatted as
        /// text and parsed.
        /// </summary>
        public static IPAddress NullableIpAddress(object value, IPAddress defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            IPAddress ipAddress = value as IPAddress;
            if(ipAddress != null) return ipAddress;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // IPAddress.Parse takes both IPv4 dotted form and IPv6 text.
                return IPAddress.Parse(text);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To PhysicalAddress
        public static PhysicalAddress PhysicalAddress(this object value, PhysicalAddress defaultValue = null)
        {
            return (SafeValue.NullablePhysicalAddress(value) ?? defaultValue);
        }

        /// <summary>
        /// Existing PhysicalAddress instances pass through; other values are normalized as text
        /// before parsing.
        /// </summary>
        public static PhysicalAddress NullablePhysicalAddress(object value, PhysicalAddress defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            PhysicalAddress physicalAddress = value as PhysicalAddress;
            if(physicalAddress != null) return physicalAddress;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // Removing colons and uppercasing turns "aa:bb:cc:dd:ee:ff" into "AABBCCDDEEFF"
                // before parsing; hyphens are left in place.
                text = text.Replace(":", string.Empty).ToUpper();

                return System.Net.NetworkInformation.PhysicalAddress.Parse(text);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Uri
        public static Uri Uri(object value, Uri defaultValue = null)
        {
            return (SafeValue.NullableUri(value) ?? defaultValue);
        }

        public static Uri NullableUri(object value, Uri defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            Uri uri = value as Uri;
            if(uri != null) return uri;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // RelativeOrAbsolute means text such as "images/a.png" becomes a relative Uri
                // instead of failing.
                return new Uri(text, UriKind.RelativeOrAbsolute);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Version
        public static Version Version(object value, Version defaultValue = null)
        {
            return (SafeValue.NullableVersion(value) ?? defaultValue);
        }

        public static Version NullableVersion(object value, Version defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            Version v = value as Version;
            if(v != null) return v;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // The Version constructor needs two to four numeric components: "1.2.3" parses,
                // while "1" throws and returns defaultValue.
                return new Version(text);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Type
        public static Type Type(object value, Type defaultValue = null)
        {
            return (SafeValue.NullableType(value) ?? defaultValue);
        }

        /// <summary>
        /// Resolves a type name in three steps, stopping at the first success: Type.GetType, then
        /// the assembly named by the same text, then the entry assembly.
        /// </summary>
        public static Type NullableType(object value, Type defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;

            Type type = value as Type;
            if(type != null) return type;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // throwOnError true turns a missing type into a caught exception, and ignoreCase
                // true makes "system.int32" resolve; without an assembly-qualified name only the
                // executing assembly and the core library are searched.
                return System.Type.GetType(text, true, true);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            Assembly assembly;

            // Reads the same value as an assembly name through NullableAssembly, which loads it,
            // and searches that assembly for a type with the full text as its name.
            assembly = SafeValue.Assembly(value);
            if(assembly != SafeValue.DefaultAssembly)
            {
                try
                {
                    return assembly.GetType(text, true, true);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
            }


            try
            {
                // Searches the application's entry assembly; GetEntryAssembly can return null
                // under some hosts, and the resulting exception is caught like the others.
                return System.Reflection.Assembly.GetEntryAssembly().GetType(text, true, true);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To AssemblyName
        public static AssemblyName AssemblyName(object value, AssemblyName defaultValue = null)
        {
            return (SafeValue.NullableAssemblyName(value) ?? defaultValue);
        }

        /// <summary>
        /// Accepts an Assembly, an AssemblyName or text; an Assembly is reduced to its FullName
        /// string and run through the text path.
        /// </summary>
        public static AssemblyName NullableAssemblyName(object value, AssemblyName defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            Assembly assembly = value as Assembly;
            if(assembly != null) return SafeValue.NullableAssemblyName(assembly.FullName, defaultValue);

            AssemblyName assemblyName = value as AssemblyName;
            if(assemblyName != null) return assemblyName;

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                return new AssemblyName(text);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            try
            {
                // If display-name parsing failed, retries with everything before the last '.', so
                // "A.B" tries "A"; text without '.' makes LastIndexOf return -1, Substring throws,
                // and defaultValue is returned.
                return new AssemblyName(text.Substring(0, text.LastIndexOf('.')));
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }
            return defaultValue;
        }
        #endregion


        #region Convert To Assembly
        public static Assembly Assembly(object value, Assembly defaultValue = null)
        {
            return SafeValue.NullableAssembly(value) ?? defaultValue;
        }

        /// <summary>
        /// An AssemblyName is loaded directly; text is first turned into an AssemblyName and then
        /// reenters this method through that branch.
        /// </summary>
        public static Assembly NullableAssembly(object value, Assembly defaultValue = null)
        {
            if(IsNull(value)) return defaultValue;
            Assembly assembly = value as Assembly;
            if(assembly != null) return assembly;

            AssemblyName assemblyName = value as AssemblyName;
            if(assemblyName != null)
            {
                try
                {
                    // Assembly.Load failures, such as a missing file, are reported and give
                    // defaultValue without trying other lookups.
                    return System.Reflection.Assembly.Load(assemblyName);
                }
                catch(Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                }
                return defaultValue;
            }

            string text = SafeValue.String(value);
            if(string.IsNullOrEmpty(text))
                return defaultValue;

            try
            {
                // The plain AssemblyName form is used, so a failed parse gives null, which the
                // next check filters out before the recursive load.
                AssemblyName name = SafeValue.AssemblyName(text);
                if(!ReferenceEquals(name, SafeValue.DefaultAssemblyName))
                    return SafeValue.NullableAssembly(name, defaultValue);
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }
        #endregion


        #region Convert To Enum
        /// <summary>
        /// No IsNull check: a null value reaches Enum.ToObject, which throws, and defaultValue is
        /// returned after the report.
        /// </summary>
        public static T Enum<T>(object value, T defaultValue = default(T)) where T : struct
        {
            try
            {
                if(value is string)
                {
                    // Case-insensitive and also accepts numeric text and comma-separated names, so
                    // "read, write" combines flag values and "42" gives (T)42 even if 42 is not a
                    // defined member.
                    return (T)System.Enum.Parse(typeof(T), (string)value, true);
                }
                else
                {
                    // ToObject accepts integral values of any width and does not check that the
                    // number is a defined member; a T that is not an enum throws and gives
                    // defaultValue.
                    return (T)System.Enum.ToObject(typeof(T), value);
                }
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Same conversion as Enum&lt;T&gt; but returns T? so callers can distinguish "not
        /// convertible" when defaultValue is left null.
        /// </summary>
        public static T? NullableEnum<T>(object value, T? defaultValue = default(T?)) where T : struct
        {
            try
            {
                if(value is string)
                {
                    return (T)System.Enum.Parse(typeof(T), (string)value, true);
                }
                else
                {
                    return (T)System.Enum.ToObject(typeof(T), value);
                }
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Run-time form used by Generic; the result is a boxed value of enumType, or defaultValue
        /// as given.
        /// </summary>
        public static object Enum(Type enumType, object value, object defaultValue = null)
        {
            try
            {
                if(value is string)
                {
                    return System.Enum.Parse(enumType, (string)value, true);
                }
                else
                {
                    return System.Enum.ToObject(enumType, value);
                }
            }
            catch(Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            return defaultValue;
        }

        #endregion


        #region Convert To Generic
        /// <summary>
        /// Picks a converter by comparing convertToType against a fixed list; defaultValue must be
        /// boxed as exactly that type (a boxed long for typeof(int) throws InvalidCastException on
        /// the unboxing cast, outside any try).
        /// </summary>
        public static object Generic(Type convertToType, object value, object defaultValue = null)
        {
            if(SafeValue.IsNull(value)) return defaultValue;

            // A null target type means no conversion, so the value comes back unchanged.
            if(SafeValue.IsNull(convertToType)) return value;

            if(convertToType == typeof(object)) return value;

            // Enum types are dispatched before the string and value-type checks because they are
            // value types too.
            if(convertToType.IsEnum) return SafeValue.Enum(convertToType, value, defaultValue);

            if(convertToType == typeof(string)) return SafeValue.String(value, (string)defaultValue);

            // Supplies the type's zero value when no default was given, so unboxing below does not
            // fail; for int this gives boxed 0, while for int? Activator returns null and the
            // nullable casts accept it.
            if(defaultValue == null && convertToType.IsValueType) defaultValue = Activator.CreateInstance(convertToType);

            if(convertToType == typeof(int)) return SafeValue.Integer(value, (int)defaultValue);
            if(convertToType == typeof(int?)) return SafeValue.NullableInteger(value, (int?)defaultValue);

            if(convertToType == typeof(long)) return SafeValue.Long(value, (long)defaultValue);
            if(convertToType == typeof(long?)) return SafeValue.NullableLong(value, (long?)defaultValue);

            if(convertToType == typeof(short)) return SafeValue.Short(value, (short)defaultValue);
            if(convertToType == typeof(short?)) return SafeValue.NullableShort(value, (short?)defaultValue);

            if(convertToType == typeof(decimal)) return SafeValue.Decimal(value, (decimal)defaultValue);
            if(convertToType == typeof(decimal?)) return SafeValue.NullableDecimal(value, (decimal?)defaultValue);

            if(convertToType == typeof(float)) return SafeValue.Float(value, (float)defaultValue);
            if(convertToType == typeof(float?)) return SafeValue.NullableFloat(value, (float?)defaultValue);

            if(convertToType == typeof(double)) return SafeValue.Double(value, (double)defaultValue);
            if(convertToType == typeof(double?)) return SafeValue.NullableDouble(value, (double?)defaultValue);

            if(convertToType == typeof(bool)) return SafeValue.Bool(value, (bool)defaultValue);
            if(convertToType == typeof(bool?)) return SafeValue.NullableBool(value, (bool?)defaultValue);

            if(convertToType == typeof(Guid)) return SafeValue.Guid(value, (Guid)defaultValue);
            if(convertToType == typeof(Guid?)) return SafeValue.NullableGuid(value, (Guid?)defaultValue);

            if(convertToType == typeof(DateTime)) return SafeValue.DateTime(value, DateTimeStyles.None, DateTimeKind.Local, (DateTime)defaultValue);
            if(convertToType == typeof(DateTime?)) return SafeValue.NullableDateTime(value, DateTimeStyles.None, DateTimeKind.Local, (DateTime?)defaultValue);

            if(convertToType == typeof(TimeSpan)) return SafeValue.TimeSpan(value, (TimeSpan)defaultValue);
            if(convertToType == typeof(TimeSpan?)) return SafeValue.NullableTimeSpan(value, (TimeSpan?)defaultValue);

            if(convertToType == typeof(IPAddress)) return SafeValue.IpAddress(value, (IPAddress)defaultValue);


            if(convertToType == typeof(Uri)) return SafeValue.Uri(value, (Uri)defaultValue);

            if(convertToType == typeof(Version)) return SafeValue.Version(value, (Version)defaultValue);
            if(convertToType == typeof(Type)) return SafeValue.Type(value, (Type)defaultValue);

            // Target types not matched above yield defaultValue, or the zero value supplied
            // earlier for a value type, without looking at value; e.g. typeof(uint) with no
            // default returns 0.
            return defaultValue;
        }

        /// <summary>
        /// Boxes defaultValue, lets the run-time form choose a converter from typeof(T), and
        /// unboxes the result; Generic&lt;int&gt;("12") gives 12 and Generic&lt;int?&gt;("x") gives
        /// null.
        /// </summary>
        public static T Generic<T>(object value, T defaultValue = default(T))
        {
            return (T)SafeValue.Generic(typeof(T), value, defaultValue);
        }
        #endregion

    }
    #endregion
}
