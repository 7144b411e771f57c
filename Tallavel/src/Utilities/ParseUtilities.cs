/*
 * Converts objects to DateTime. It tries a fixed-width timestamp with a minute offset first, then
 * caller-supplied exact formats in the invariant culture, then a general parse.
 */
#region Using Directives

using System;
using System.Globalization;
using Tallavel.Utilities.Api;

#endregion

namespace Tallavel.Utilities
{
	public static class ParseUtilities
	{
		public static DateTime? SafeParseDateTime(this object input, DateTime? defaultValue = null, string[] format = null)
		{
			if (input == null)
			{
				return defaultValue;
			}

			if (TryParsePowershellDate(input.ToString(), out var result))
			{
				return result;
			}

			if (format != null)
			{
#pragma warning disable CA1305
				if (DateTime.TryParseExact(input.ToString(), format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var exactDate))
				{
					return exactDate;
				}
#pragma warning restore CA1305
			}

			// This fallback uses the current culture; failure here yields defaultValue.
			if (!DateTime.TryParse(input.ToString(), out var parsedDate))
			{
				return defaultValue;
			}

			return parsedDate;
		}

		/// <summary>
		/// Expects 25 characters laid out as yyyyMMddHHmmss.ffffff followed by a sign and three
		/// digits of offset in minutes, so the dot sits at 14 and the sign at 21.
		/// </summary>
		public static bool TryParsePowershellDate(string powershellDt, out DateTime output)
		{
			try
			{
				if (powershellDt.Length == 25)
				{
					if (powershellDt.IndexOf("+", StringComparison.OrdinalIgnoreCase) == 21 || powershellDt.IndexOf("-", StringComparison.OrdinalIgnoreCase) == 21)
					{
						if (powershellDt.IndexOf(".", StringComparison.OrdinalIgnoreCase) == 14)
						{
							var year = Int32.Parse(powershellDt.Substring(0, 4));
							var month = Int32.Parse(powershellDt.Substring(4, 2));
							var day = Int32.Parse(powershellDt.Substring(6, 2));
							var hour = Int32.Parse(powershellDt.Substring(8, 2));
							var minute = Int32.Parse(powershellDt.Substring(10, 2));
							var sec = Int32.Parse(powershellDt.Substring(12, 2));
							var microseconds = Int32.Parse(powershellDt.Substring(15, 6));

							// Get the server tz as compared to GMT
							var timezone = Int32.Parse(powershellDt.Substring(21));

							// Create the date with the correct info
							output = new DateTime(year, month, day, hour, minute, sec, 0, DateTimeKind.Utc);
							// The six fractional digits are microseconds, and one microsecond is
							// 10 ticks.
							output = output.AddTicks(microseconds * 10L);

							// Subtract the gmt offset so we have the correct hour based on processing tz
							var utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(output);
							// Moves the time from the string's offset to this machine's: +060 on a
							// machine at UTC+0 gives 0 - 60 = -60 minutes, so 10:30 becomes 09:30,
							// and the Kind stays Utc.
							var minutesOffset = (utcOffset.Ticks / TimeSpan.TicksPerMinute) - timezone;
							output = output.AddMinutes(minutesOffset);

							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Non-numeric fields, out-of-range parts or a null string end here and are
				// reported, then the method returns false with DateTime.MinValue.
				TelemetryApi.Instance.SendException(ex);
			}

			output = DateTime.MinValue;
			return false;
		}
	}
}
