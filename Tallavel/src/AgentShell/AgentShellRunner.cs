using System;
using System.Collections.Concurrent;
using NLog;
using Tallavel.Messaging;
using Tallavel.Utilities.Api;

namespace Tallavel.AgentShell
{
    /// <summary>
    /// The agent's pipe actions: each <see cref="PipeMessage.Command"/> that a client sends on the
    /// agent's pipe is run by the action registered under that name, by the program or a module.
    /// </summary>
    public class AgentShellRunner
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ConcurrentDictionary<string, Action<PipeMessage>> _actions =
            new ConcurrentDictionary<string, Action<PipeMessage>>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Singleton

        public static AgentShellRunner Instance { get; } = new AgentShellRunner();

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers the action run for a pipe command. A later registration of the same command
        /// replaces the earlier one.
        /// </summary>
        public void RegisterAction(string command, Action<PipeMessage> action)
        {
            _logger.Debug("Registering pipe action {0}", command);
            _actions[command] = action;
        }

        /// <summary>
        /// Runs the action registered for the message's command; an unknown command is logged.
        /// </summary>
        public void RunAction(PipeMessage message)
        {
            Action<PipeMessage> action;
            if (message?.Command == null || !_actions.TryGetValue(message.Command, out action))
            {
                _logger.Warn("Unknown pipe command {0}", message?.Command);
                return;
            }

            try
            {
                action(message);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "The pipe action {0} failed", message.Command);
            }
        }

        #endregion
    }
}
