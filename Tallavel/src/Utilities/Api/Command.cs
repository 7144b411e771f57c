using System;
using System.Collections.Generic;
using NLog;

namespace Tallavel.Utilities.Api
{
    /// <summary>
    /// A command that the server queued for this agent. It arrives in a heartbeat answer's
    /// data.commands as {"id": 7, "verb": "module:command"}, and CommandRunner runs the callback
    /// registered under its Verb.
    /// </summary>
    public class Command
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public long Id { get; set; }

        /// <summary>
        /// The full "module:command" key that CommandRunner looks up.
        /// </summary>
        public string Verb { get; set; }

        public Command(long id, string verb)
        {
            Id = id;
            Verb = verb;
        }

        /// <summary>
        /// Builds the commands of a heartbeat answer; one that can't be read is skipped.
        /// </summary>
        public static IList<Command> BuildCommands(dynamic commands)
        {
            var result = new List<Command>();
            foreach (var command in commands)
            {
                try
                {
                    long id = Convert.ToInt64(command["id"].Value);
                    string verb = Convert.ToString(command["verb"].Value);
                    result.Add(new Command(id, verb));
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Skipping a heartbeat command that could not be read: {0}", (object)command);
                }
            }
            return result;
        }
    }
}
