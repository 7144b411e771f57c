using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;
using NLog.Common;
using NLog.Config;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.Logging
{
    /// <summary>
    ///  Helper class for logging configuration.
    /// </summary>
    public static class LoggingManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Default count of newest non-system log files that CleanupLogDumps keeps.
        /// </summary>
        public const int MAXIMUM_LOG_DUMPS = 40;

        /// <summary>
        /// Computed once at type load: a "logs" folder under the executing assembly's parent
        /// directory.
        /// </summary>
        public static readonly String LoggingDirectory =
            Path.Combine(
                IoUtility.AssemblyGetParentDirectoryFullName(Assembly.GetExecutingAssembly()),
                "logs");

        /// <summary>
        /// IsSystemLog matches these names as substrings of a path, so any path containing one of
        /// them is never deleted by cleanup.
        /// </summary>
        public const String AGENT_LOG = "tallavel_agent.log";
        public const String SERVICE_LOG = "tallavel_agent_service.log";
        public const String TRAY_LOG = "tallavel_agent_tray.log";

        /// <summary>
        ///     Check if the agent is set to debug mode.
        /// </summary>
        public static Boolean IsDebugEnabled
        {
            // Any exception while reading the level reports false.
            get
            {
                try
                {
                    return CurrentLogLevel == LogLevel.Debug;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        ///     Check if the agent is set to debug mode.
        /// </summary>
        private static LogLevel CurrentLogLevel
        {
            get
            {
                // Collapses to two values. Anything with Debug enabled, including Trace setups,
                // reads as Debug. Everything else, even Off, reads as Info.
                return _logger.IsDebugEnabled
                    ? LogLevel.Debug
                    : LogLevel.Info;
            }
        }


        /// <summary>
        ///     Cleanup un-needed logs.
        /// </summary>
        public static void CleanupLogDumps(int maximum = MAXIMUM_LOG_DUMPS)
        {
            _logger.Debug("Checking if logs exist");

            // Only the top folder and one level of subfolders are scanned, because GetFiles is not
            // recursive.
            if (!IoUtility.DirectoryExists(LoggingDirectory)) return; // No logs to clean up.

            var logs = Directory.GetFiles(LoggingDirectory).ToList();
            var directories = Directory.GetDirectories(LoggingDirectory).ToList();

            foreach (var directory in directories)
            {
                logs.AddRange(Directory.GetFiles(directory));
            }

            var logList = new List<LogEntry>();

            foreach (var log in logs)
            {
                // System logs are skipped before sorting, so they never count toward maximum.
                if (IsSystemLog(log)) continue;

                logList.Add(new LogEntry(File.GetLastWriteTime(log), log));
            }
            // Sorted newest first. With 45 eligible files and maximum 40, the 5 oldest are
            // deleted. maximum must not be negative.
            logList.Sort((a, b) => b.WriteTime.CompareTo(a.WriteTime));

            _logger.Info("Deleting logs");

            for (var index = maximum; index < logList.Count; index++)
            {
                _logger.Info("Deleting log: {0}", logList[index].Log);
                IoUtility.FileDelete(logList[index].Log);
            }

            // Subfolders are removed only when pruning left them empty. The top folder goes too if
            // it ends up empty. SetupLogging recreates it.
            foreach (var directory in directories)
            {
                if (IoUtility.DirectoryIsEmpty(directory))
                {
                    IoUtility.DirectoryDelete(directory, true); // True for recursive in the event that there are remaining files.
                }
            }

            if (IoUtility.DirectoryIsEmpty(LoggingDirectory))
            {
                IoUtility.DirectoryDelete(LoggingDirectory, true);
            }
        }

        /// <summary>
        ///  Check if the given file is the agent system log.
        /// </summary>
        /// <param name="file">The file to check</param>
        /// <returns>Whether or not the file is a system log</returns>
        public static Boolean IsSystemLog(String file)
        {
            // Null gives false. The match covers the whole path, so a folder name containing a
            // system log name also counts.
            return file != null && (file.Contains(AGENT_LOG) || file.Contains(TRAY_LOG) || file.Contains(SERVICE_LOG));
        }

        public static String ChangeToAssemblyDirectory()
        {
            // Changes the process-wide current directory. Relative paths, including "nlog.config"
            // in SetupLogging, resolve against it afterwards.
            Environment.CurrentDirectory = IoUtility.AssemblyGetParentDirectoryFullName(Assembly.GetExecutingAssembly());
            return Environment.CurrentDirectory;
        }


        /// <summary>
        ///     Setup the logging level.
        /// </summary>
        /// <param name="enableDebugging">True to enable debugging</param>
        public static void SetupLoggingLevel(Boolean enableDebugging = false)
        {
            // Info and Off both read as not debug, so passing false after the level was set to Off
            // changes nothing.
            if (enableDebugging == IsDebugEnabled) return; // No change needed since we're already where we want to be

            SetupLoggingLevel(enableDebugging ? LogLevel.Debug : LogLevel.Info);
        }

        /// <summary>
        /// Sets the log level to a given level, enabling all log levels at and above that level.
        /// 
        /// Note: This gets used (rightfully so) outside of Common when trying to enable debugging on a remote agent
        /// </summary>
        public static void SetupLoggingLevel(LogLevel level = null)
        {
            // Null means Info.
            level = level ?? LogLevel.Info;

            // Without a loaded configuration and rules there is nothing to change.
            if (_logger?.Factory?.Configuration?.LoggingRules == null) return;
            
            // NLog doesn't have a way to just set the log level on a rule, so we have to instead go through and enable
            // logging for all levels above the one we want, and disable it for all those below (except for Off).
            //
            // See: https://github.com/NLog/NLog/wiki/Configuration-file#logger-levels
            foreach (var logLevel in LogLevel.AllLoggingLevels)
            {
                // If the level we're attemtpting to set is "Off" we want to turn off logging to this rule.
                // Otherwise if we're less than OR equal to the level in the current logLevel iteration above we should
                // be enabled, if not, we should be disabled.
                var enableLevel = level != LogLevel.Off && logLevel.CompareTo(level) >= 0;

                // Applied to every rule, overriding per-rule levels. Example: Info disables Trace
                // and Debug and enables Info through Fatal. Off disables them all.
                foreach (var rule in _logger.Factory.Configuration.LoggingRules)
                {
                    if (enableLevel)
                    {
                        rule.EnableLoggingForLevel(logLevel);
                        continue;
                    }

                    rule.DisableLoggingForLevel(logLevel);
                }
            }

            // Needed so loggers already created pick up the changed rules.
            _logger.Factory.ReconfigExistingLoggers();
            
        }

        /// <summary>
        ///     Setup logging.
        /// </summary>
        public static void SetupLogging(String logname, Boolean checkSecurity = true)
        {
            // Access rights are applied only to a folder that already existed, never to one just
            // created, and are skipped when checkSecurity is false.
            if (!IoUtility.DirectoryExists(LoggingDirectory))
            {
                IoUtility.DirectoryCreate(LoggingDirectory);
            }
            else if (checkSecurity)
            {
                // Ensure write access for the account the agent runs as.
                IoUtility.DirectorySetAccessControl(LoggingDirectory, IoUtility.DefaultSecurityCurrentUser, FileSystemRights.Modify);
            }

            // Load logging configuration.
            LogManager.Configuration = new XmlLoggingConfiguration("nlog.config");
            // Must follow the configuration load, because it looks up "rollingFile" there. Only
            // the first Create sets the file name, so a later call with another logname does not
            // redirect output.
            LogConfiguration.Create(LoggingDirectory, logname);
        }

        /// <summary>
        ///     Retrieve the path for logging.
        /// </summary>
        /// <returns>Path for logging</returns>
        public static String GetLoggingPath(String relativePath = null)
        {
            return String.IsNullOrEmpty(relativePath) ? LoggingDirectory : Path.Combine(LoggingDirectory, relativePath);
        }

        /// <summary>
        ///     Grab the major event log message for starting.
        /// </summary>
        /// <param name="appName">App Name</param>
        /// <returns>Formatted Major Event Log Message</returns>
        public static String GetMajorEventLogMessageStarting(string appName)
        {
            // {0} is the newline. Arguments {1} to {6} follow in the order listed below.
            return GetMajorEventLogMessage("Starting {1}{0}" +
                                           "Version: {2}{0}" +
                                           "CLR Version: {3}{0}" +
                                           "Current User: {4}{0}" +
                                           "Current Directory: {5}{0}" +
                                           "CommandLine: {6}",
                Environment.NewLine,
                appName,
                InstallationApi.GetVersion().ToString(),
                Environment.Version.ToString(),
                Environment.UserDomainName + @"\" + Environment.UserName,
                Environment.CurrentDirectory,
                Environment.CommandLine);
        }

        /// <summary>
        ///     Grab the major event log message for ending.
        /// </summary>
        /// <param name="appName">App Name</param>
        /// <returns>Formatted Major Event Log Message</returns>
        public static String GetMajorEventLogMessageEnding(String appName)
        {
            // appName becomes part of the format pattern, so any braces in it are parsed as format
            // items.
            return GetMajorEventLogMessage(appName + " Process Finished");
        }

        /// <summary>
        ///     Format a major event log message that has a flair to it!
        /// </summary>
        /// <param name="messagePattern">Message to Log</param>
        /// <param name="args">Format args</param>
        /// <returns>Formatted Major Event Log Message</returns>
        public static String GetMajorEventLogMessage(String messagePattern, params String[] args)
        {
            // Produces a newline, 80 asterisks, a newline, the message, a newline and 80
            // asterisks.
            return String.Format("{0}{1}{0}{2}{0}{1}",
                Environment.NewLine,
                "".PadLeft(80, '*'),
                String.Format(messagePattern, args));
        }

        /// <summary>
        ///     Log manager dispose.
        /// </summary>
        public static void Dispose()
        {
            // Flushes for up to 5 seconds, then turns every level off. Errors are reported but
            // never rethrown. Flushing first lets queued messages be written before logging stops.
            try
            {
                LogManager.Flush(
                    ex => {
                            /* Unused callback to override swallowing unhandled exceptions */
                         },
                    TimeSpan.FromSeconds(5));
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "An error occurred.");
            }

            try
            {
                SetupLoggingLevel(LogLevel.Off);
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "An error occurred.");
            }
        }
    }

    /// <summary>
    /// Singleton. The first Create or Instance call fixes the file name, and later arguments are
    /// ignored.
    /// </summary>
    public class LogConfiguration
    {
        private static LogConfiguration _instance;

        private LogConfiguration(String logDir, String logName)
        {
            // Assigned before the target lookup, so later calls return this instance even if
            // configuring the target throws.
            _instance = this;

            //Configure file logging, because we already loadeded it beforehand by substition
            // https://stackoverflow.com/a/31384402/471552
            var target = LogManager.Configuration.FindTargetByName("rollingFile");
            // Unwraps any wrapper targets down to the innermost one.
            for (; target is NLog.Targets.Wrappers.WrapperTargetBase; target = ((NLog.Targets.Wrappers.WrapperTargetBase)target).WrappedTarget) ;

            // A missing target stays null and is skipped. An innermost target that is not a
            // FileTarget makes this cast throw InvalidCastException.
            var logTarget = (NLog.Targets.FileTarget)target;
            if (logTarget != null)
            {
                logTarget.FileName = Path.Combine(logDir, logName);
            }
        }


        /// <summary>
        /// If nothing was created yet, this uses the default folder and AGENT_LOG.
        /// </summary>
        public static LogConfiguration Instance()
        {
            return _instance ?? (_instance = Create());
        }

        public static LogConfiguration Create(String logPath = null, String logName = null)
        {
            logPath = logPath ?? LoggingManager.LoggingDirectory;
            logName = logName ?? LoggingManager.AGENT_LOG;
            return _instance ?? (_instance = new LogConfiguration(logPath, logName));
        }
    }
}
