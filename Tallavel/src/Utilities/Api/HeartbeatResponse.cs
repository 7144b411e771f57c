/*
 * Turns a dynamic heartbeat payload from the server into typed settings: a configuration version,
 * an optional agent version and download URL, disabled and uninstall flags, and a command list.
 * All parsing happens once, in the constructor. Each optional field has its own try block, so one
 * bad field is reported to telemetry and the log while the other fields still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Tallavel.Utilities.Api
{
	public class HeartbeatResponse
	{
		public Version AgentShellVersion { get; set; }
		public string AgentShellDownloadUrl { get; set; }
		public IList<Command> Commands { get; set; }
		public int ConfigurationVersion { get; set; }
		public bool Disabled { get; set; }
		public bool Uninstall { get; set; }

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public HeartbeatResponse(dynamic payload)
		{
			Commands = new List<Command>(); //ensure property is never null, even if there are no commands
			if (payload != null)
			{
				try
				{
					var data = payload["data"];
					// The version is read outside the inner try blocks, so a missing or
					// non-numeric version jumps to the outer catch and skips every field after it,
					// leaving those at their defaults.
					ConfigurationVersion = Convert.ToInt32(data["version"].Value);
					try
					{
						if (null != data["agent_version"])
						{
							AgentShellVersion = SafeValue.Version(Convert.ToString(data["agent_version"].Value));
						}
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex, "Failed to parse the agent_version field");
					}

					try
					{
						if (null != data["agent_download"])
						{
							AgentShellDownloadUrl = Convert.ToString(data["agent_download"].Value);
						}
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex, "Failed to parse the agent_download field");
					}

					try
					{
						// A missing key gives false by short-circuit, so Convert.ToBoolean runs
						// only when the key is present; an unconvertible value throws and leaves
						// Disabled false.
						Disabled = null != data["disabled"] && (bool)Convert.ToBoolean(data["disabled"].Value);
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex, "Failed to parse the disabled field");
					}
					try
					{
						Uninstall = null != data["uninstall"] && (bool)Convert.ToBoolean(data["uninstall"].Value);
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex, "Failed to parse the uninstall field");
					}

					try
					{
						if (null != data["commands"])
						{
							Commands = Command.BuildCommands(data["commands"]);
						}
					}
					catch (Exception ex)
					{
						TelemetryApi.Instance.SendException(ex);
						_logger.Error(ex, "Failed to parse the heartbeat commands");
					}
				}
				catch (Exception e)
				{
					TelemetryApi.Instance.SendException(e);
					_logger.Error(e, "There was an exception while updating version information:");
				}
			}
			else
			{
				// With a null payload every property keeps its default, and Commands stays the
				// empty list.
				_logger.Info("Tried to create a response object, however the response from the server appears empty");
			}
		}
	}
}
