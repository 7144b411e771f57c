using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommandLine;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    /// <summary>
    /// Routes a typed command line to the endpoint named by its first word.
    /// </summary>
    public class Messenger
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<string, MessengerEndpoint> _endpoints =
            new Dictionary<string, MessengerEndpoint>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Singleton

        public static Messenger Instance { get; } = new Messenger();

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false when an endpoint of that name exists already.
        /// </summary>
        public bool RegisterEndpoint(MessengerEndpoint endpoint)
        {
            lock (_endpoints)
            {
                if (_endpoints.ContainsKey(endpoint.Name))
                {
                    return false;
                }
                _endpoints.Add(endpoint.Name, endpoint);
                return true;
            }
        }

        /// <summary>
        /// Runs one command line and returns its answer. The arguments after the first word are parsed
        /// into a new options object for the handler; with no arguments the handler gets none and
        /// answers with its usage; arguments that don't parse are answered with the usage and the errors.
        /// </summary>
        public string Process(string commandLine)
        {
            var args = SplitCommandLine(commandLine);
            if (args.Count == 0)
            {
                return null;
            }

            MessengerEndpoint endpoint;
            lock (_endpoints)
            {
                _endpoints.TryGetValue(args[0], out endpoint);
            }
            if (endpoint == null)
            {
                return $"Unknown command '{args[0]}'. {GetUsage(null)}";
            }

            var message = new Message();
            try
            {
                if (args.Count > 1)
                {
                    var options = (CommandOptions)Activator.CreateInstance(endpoint.OptionsType);
                    options.Arguments = args.Skip(1).ToArray();
                    if (!Parser.Default.ParseArguments(options.Arguments, options, options.MapVerbs))
                    {
                        return options.GetUsage();
                    }
                    message.Parameters = options;
                }
                endpoint.Handler(message);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "The command {0} failed", commandLine);
                message.Output += $"The command failed: {ex.Message}\n";
            }
            return message.Output;
        }

        /// <summary>
        /// The usage text of the named command, or the list of commands when none is named.
        /// </summary>
        public string GetUsage(string command)
        {
            lock (_endpoints)
            {
                MessengerEndpoint endpoint;
                if (string.IsNullOrEmpty(command) || !_endpoints.TryGetValue(command, out endpoint))
                {
                    return $"Commands: {string.Join(", ", _endpoints.Keys.OrderBy(k => k))}\n";
                }
                return ((CommandOptions)Activator.CreateInstance(endpoint.OptionsType)).GetUsage();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Splits at white space; double quotes keep a value with spaces in one argument.
        /// </summary>
        private static IList<string> SplitCommandLine(string commandLine)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, inArg = false;
            foreach (var c in commandLine ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inArg = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inArg)
                    {
                        args.Add(current.ToString());
                        current.Clear();
                        inArg = false;
                    }
                }
                else
                {
                    current.Append(c);
                    inArg = true;
                }
            }
            if (inArg)
            {
                args.Add(current.ToString());
            }
            return args;
        }

        #endregion
    }
}
