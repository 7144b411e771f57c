/*
 * Writes diagnostic text, and HTTP exchanges turned into JSON dictionaries, to timestamped files
 * under the logging path. The HTTP overload builds a dictionary and passes it to the dictionary
 * overload, which serializes it and calls the string overload. The string overload writes only
 * when forced or when debug is enabled, but prunes old dumps on every call. LogEntry pairs a log
 * text with its write time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using NLog;
using Tallavel.Utilities.JSON;
using Tallavel.Storage;
using Tallavel.Utilities;

namespace Tallavel.Logging
{
	#region LogFile

	/// <summary>
	/// Writes diagnostic data, such as http requests and responses, to timestamped log dump files.
	/// </summary>
	public static class LogFile
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Writer used for dump files, taking path, text, encoding and a flag. Assigning it before
		/// the first dump replaces file output; otherwise it is set to IoUtility.FileWriteString on
		/// first use.
		/// </summary>
		public static Func<string, string, Encoding, bool, string> WriteFile;

		public static void DumpFileLog(IDictionary<string,object> wrapper, string fileIdentifier, bool forceLog = false) {
			if(wrapper == null) return;

			DumpFileLog(TallavelJsonConverter.ToJson(wrapper),fileIdentifier,forceLog);
		}

		public static void DumpFileLog(string data, string fileIdentifier, bool forceLog = false)
		{
			if (data == null)
			{
				return;
			}

			if (WriteFile == null)
			{
				WriteFile = IoUtility.FileWriteString;
			}


			// A non-forced call with debug off writes nothing but still reaches the cleanup below.
			if (forceLog || GlobalStore.Instance.EnableDebug)
			{
				var fileName = IoUtility.FileAppendTimestamp($"{fileIdentifier}.log");
				var logPath = LoggingManager.GetLoggingPath(fileName);
				WriteFile(logPath, data, null, false);
			}

			// always cleanup
			LoggingManager.CleanupLogDumps(LoggingManager.MAXIMUM_LOG_DUMPS);
		}

		public static void DumpFileLog(HttpResponseMessage response, Exception httpException, string payload, bool forceLog = false)
		{
			// Logging every heartbeat forces the write; a failed status code or an exception also
			// forces it below, so errors are kept even with debug off.
			forceLog = forceLog || GlobalStore.Instance.LogAllHeartbeats;

			try
			{
				var data = new Dictionary<string, object>();

				var identifier = "http_request";

				data.Add("Request", payload);

				if (response != null)
				{
					if (!response.IsSuccessStatusCode)
					{
						forceLog = true;
					}

					var request = response.RequestMessage;
					if (request != null)
					{
						var uri = request.RequestUri;
						data.Add("Url", uri);

						// The last URI segment names the file: a path of /api/heartbeat/ ends in
						// "heartbeat/", which loses its slash and gives heartbeat.log plus a
						// timestamp. A root path's only segment is "/", so the name stays
						// http_request.
						var lastSegment = uri.Segments.Last();
						if (!string.IsNullOrEmpty(lastSegment) && !lastSegment.Equals("/"))
						{
							identifier = lastSegment;

						}
						identifier = identifier.Replace("/", string.Empty);
					}

					data.Add("Response", response.ToString());
					data.Add("Response Body", response.Content.ReadAsStringSync());
				}

				if (httpException != null)
				{
					forceLog = true;
					data.Add("Exception", httpException.ToString());
					data.Add("StackTrace", httpException.StackTrace);
				}

				LogFile.DumpFileLog(data, identifier, forceLog);
			}
			catch (Exception e)
			{
				// Failures while gathering the response are logged and swallowed so the calling
				// request code is unaffected.
				_logger.Error(e, "Error occurred while logging an http response:");
			}
		}
	}

	#endregion
}









namespace Tallavel.Logging
{
	internal class LogEntry
	{
		public DateTime WriteTime { get; set; }
		public string Log { get; set; }

		public LogEntry(DateTime writeTime, string log)
		{
			WriteTime = writeTime;
			Log = log;
		}
	}
}
