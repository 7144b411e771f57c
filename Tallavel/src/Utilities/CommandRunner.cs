using System;
using System.Collections.Generic;
using NLog;
using Tallavel.Exceptions;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
  /// <summary>
  /// The <c>CommandRunner</c> class is an implementation of the command pattern that allows new actions to be
  /// bound to a registry for dynamically assigning commands to be executed by a client.
  /// </summary>
  public static class CommandRunner
  {
    /// <summary>A Logger instance</summary>
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Keys are "module:command" as built by Register, and Run looks up Command.Verb directly, so a
    /// verb must carry the full "module:command" form to match.
    /// </summary>
    public static IDictionary<string, Action<Command>> Registry;

    static CommandRunner()
    {
      Registry = new Dictionary<string, Action<Command>>();
    }

    /// <summary>
    /// A method to register the specified (command,callback) pair with the registry.
    /// </summary>
    /// <param name="moduleName">The name of the module the command belongs to.</param>
    /// <param name="command">The name of the command to register.</param>
    /// <param name="callback">The action callback to be bound with the command.</param>
    public static bool Register(string moduleName, string command, Action<Command> callback)
    {
      // Example: module "agent" and command "restart" register under "agent:restart". The same
      // command name under two modules gives two distinct keys.
      var fullname = moduleName + ":" + command;
      if (Registry.ContainsKey(fullname))
      {
        _logger.Error("Could not register the command runner endpoint {0} since it was already registered",
          fullname);
        // The first registration wins. A duplicate is refused and the existing callback is kept.
        return false;
      }
      _logger.Debug("Registered {0}", command);
      Registry.Add(fullname, callback);
      return true;
    }

    /// <summary>
    /// Runs the specified command by triggering the Execute callback associated with that command.
    /// </summary>
    /// <param name="command">The command to run.</param>
    public static void Run(Command command)
    {
      if (Registry.ContainsKey(command.Verb))
      {
        try
        {
          _logger.Debug("Running the command: {0}", command.Verb);
          Registry[command.Verb](command);
        }
        catch (Exception ex)
        {
          TelemetryApi.Instance.SendException(ex);
          _logger.Error(ex, "There was an error while attempt to execute a command: {0}", command.Verb);
        }
      }
      else
      {
        _logger.Info("Received verb {0} but no action is known for this command", command.Verb);
        // Lists every known key at debug level to help match a verb that did not resolve.
        foreach (var key in Registry.Keys)
        {
          _logger.Debug("Known key: {0}", key);
        }
      }
    }

    /// <summary>
    /// Runs the specified set of commands.
    /// </summary>
    /// <param name="commands">The set of commands to run.</param>
    public static void Run(IList<Command> commands)
    {
      foreach (var command in commands)
      {
        Run(command);
      }
    }

    public static void Clear()
    {
      Registry.Clear();
    }
  }
}
