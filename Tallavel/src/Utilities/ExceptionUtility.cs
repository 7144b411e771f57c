/*
 * Helpers that keep an exception's stack trace across a rethrow and copy or set entries in its
 * Data dictionary, sending their own failures to telemetry instead of throwing them.
 */
using System;
using System.Reflection;

using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
	public static class ExceptionUtility
	{
		public static void PreserveStackTrace(Exception exception)
		{
			if (exception == null)
			{
				return;
			}

			try
			{
				// If the runtime has no such non-public method, GetMethod returns null and the
				// failing Invoke is caught and reported below.
				MethodInfo preserveStackTraceMethod = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);
				preserveStackTraceMethod.Invoke(exception, null);
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
			}
		}

		public static void PreserveStackTraceAndThrow(Exception exception)
		{
			if (exception == null)
			{
				return;
			}

			PreserveStackTrace(exception);

			// Throwing an existing exception restarts its stack trace here, so the preserve step
			// must run first.
			throw exception;
		}

		public static void CopyExceptionData(Exception sourceException, Exception targetException, bool recursive = true)
		{
			if (targetException == null)
			{
				return;
			}

			// An empty outer Data ends the copy, so inner exceptions are not visited in that case.
			if (sourceException?.Data == null || sourceException.Data.Count <= 0)
			{
				return;
			}

			foreach (string key in sourceException.Data.Keys)
			{
				try
				{
					// A key already in the target makes Add throw, and that entry is reported and
					// skipped. Existing target values therefore win, as do outer values over inner
					// ones.
					targetException.Data.Add(key, sourceException.Data[key]);
				}
				catch (Exception ex)
				{
					TelemetryApi.Instance.SendException(ex);
				}
			}

			if (recursive && sourceException.InnerException != null)
			{
				CopyExceptionData(sourceException.InnerException, targetException, recursive);
			}
		}

		public static void SetExceptionData(Exception ex, object dataKey, object dataValue)
		{
			if (ex == null)
			{
				return;
			}

			try
			{
				if (ex.Data.Contains(dataKey))
				{
					ex.Data.Remove(dataKey);
				}
			}
			catch (Exception contEx)
			{
				TelemetryApi.Instance.SendException(contEx);
			}

			try
			{
				// Each step is caught on its own, so a failed Remove still lets Add try.
				ex.Data.Add(dataKey, dataValue);
			}
			catch (Exception addEx)
			{
				TelemetryApi.Instance.SendException(addEx);
			}
		}
	}
}
