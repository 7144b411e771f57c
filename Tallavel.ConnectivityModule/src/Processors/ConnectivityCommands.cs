/*
 * Takes parsed connectivity command messages and runs them against a stored list of URL targets:
 * adding, removing and listing targets, pinging one or all of them, clearing results, and starting
 * or stopping a recurring check schedule. ProcessMessage picks the first verb that is set and
 * passes it through ProcessCommand, which runs the matching handler unless that verb's help was
 * shown. Each handler writes its reply into message.Output. Persistent data lives in the Store
 * owned by ConnectivityDriver. Adding, removing and sweeping go through ConnectivityApi, while a
 * single ping uses PingUrl directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using NLog;
using Tallavel.ConnectivityModule.Schedules;
using Tallavel.ConnectivityModule.Storage;
using Tallavel.ConnectivityModule.Utilities;
using Tallavel.Messaging;
using Tallavel.Scheduler;
using Exception = System.Exception;

namespace Tallavel.ConnectivityModule.Processors
{
    ///<summary>
    ///  Handles the processing of each message
    ///</summary>
    [ExcludeFromCodeCoverage]
    public class ConnectivityCommands
    {
        private static ConnectivityCommands _instance;
        public static ConnectivityCommands Instance
        {
            // The instance is created on first access. The constructor is private, so this
            // property is the only way to obtain one.
            get { return _instance ?? (_instance = new ConnectivityCommands()); }
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static ConnectivityStore Store
        {
            // Holds no reference of its own, so every access reads the driver's current store.
            get { return ConnectivityDriver.Store; }
        }

        private ConnectivityCommands()
        {

        }


        public void ProcessMessage(Message message)
        {
            if (message.Parameters != null)
            {
                // The direct cast assumes Parameters holds ConnectivityOptions; any other type
                // throws InvalidCastException.
                var connectivityOptions = (ConnectivityOptions)message.Parameters;
                if (connectivityOptions.HandleHelp())
                    return;

                // Verbs are tested in this fixed order, so if several were set only the first one
                // found would run.
                if (connectivityOptions.AddVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.AddVerb, ProcessAddCommand);
                }
                else if (connectivityOptions.ClearVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.ClearVerb, ProcessClearCommand);
                }
                else if (connectivityOptions.ListVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.ListVerb, ProcessListCommand);
                }
                else if (connectivityOptions.PingVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.PingVerb, ProcessPingCommand);
                }
                else if (connectivityOptions.RemoveVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.RemoveVerb, ProcessRemoveCommand);
                }
                else if (connectivityOptions.StartVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.StartVerb, ProcessStartCommand);
                }
                else if (connectivityOptions.StopVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.StopVerb, ProcessStopCommand);
                }
                else if (connectivityOptions.SweepVerb != null)
                {
                    ProcessCommand(message, connectivityOptions.SweepVerb, ProcessSweepCommand);
                }
                else
                {
                    // Reached when options were parsed but no verb is set; usage is appended after
                    // the error line.
                    message.Output = "Unknown command" + "\n" + connectivityOptions.GetUsage();
                }
            }
            else
            {
                // With no parameters at all, a fresh options object supplies the default usage
                // text.
                message.Output = new ConnectivityOptions().GetUsage();
            }
        }


        /// <summary>
        /// This method will scan all the entries and report the results.
        /// </summary>
        public IList<ConnectivityResult> Sweep()
        {
            return ConnectivityApi.Sweep();
        }

        /// <summary>
        /// Add, ping and remove carry a URL and use this overload; the other verbs use the
        /// CommandOptions one. When HandleHelp returns true the handler is skipped and Output is
        /// left as HandleHelp left it.
        /// </summary>
        private void ProcessCommand(Message message, UrlOptions opts, Action<Message, UrlOptions> callback)
        {
            if (!opts.HandleHelp())
                callback(message, opts);
        }

        private void ProcessCommand(Message message, CommandOptions opts, Action<Message, CommandOptions> callback)
        {
            if (!opts.HandleHelp())
                callback(message, opts);
        }

        private void ProcessAddCommand(Message message, UrlOptions opts)
        {
            message.Output = AddUrl(opts.Url) + "\n";
        }


        private void ProcessClearCommand(Message message, CommandOptions opts)
        {
            // Only results are cleared, not the URL list. Save follows so the persisted copy
            // matches memory.
            Store.Results.Clear();
            Store.Save();
            message.Output = "Successfully cleared the results\n";
        }

        private void ProcessListCommand(Message message, CommandOptions opts)
        {

            // Appends to any existing Output, one target per line; an empty list leaves Output
            // unchanged.
            foreach (ConnectivityEntry entry in Store.UrlList)
            {
                message.Output += entry.Target +"\n";
            }
        }

        private void ProcessPingCommand(Message message, UrlOptions opts)
        {
            // The URL is pinged whether or not it is in the stored list, and its result is still
            // recorded and saved.
            var result = PingUrl(new ConnectivityEntry
                                     {
                                         Target = opts.Url
                                     });
            Store.AddResult(new[] { result });
            message.Output = string.Format("Url ({0}) pingable? {1}\n", result.Entry.Target, result.Pingable);
            Store.Save();
        }


        private void ProcessRemoveCommand(Message message, UrlOptions opts)
        {
            message.Output = RemoveUrl(opts.Url) + "\n";
        }

        private void ProcessStartCommand(Message message, CommandOptions opts)
        {
            // Start creates the job if it is absent, or else reapplies the store's current
            // frequency to the existing one. In both cases the trigger is then resumed, so a
            // paused schedule runs again.
            if (ScheduleManager.ScheduleTriggerExists(ConnectivityDriver.SCHEDULE_JOB_NAME) == false)
            {
                ScheduleManager.AddSchedule(typeof(ConnectivityJob), ConnectivityDriver.SCHEDULE_JOB_NAME, Store.FrequencyTimeSpan, true, true);
            }
            else
            {
                // new TimeSpan() is a zero-length span.
                ScheduleManager.UpdateSchedule(ConnectivityDriver.SCHEDULE_JOB_NAME, Store.FrequencyTimeSpan, true, new TimeSpan());
            }

            ScheduleManager.ResumeScheduleTrigger(ConnectivityDriver.SCHEDULE_JOB_NAME);
            message.Output = "Successfully started the connectivity schedule\n";
        }

        private void ProcessStopCommand(Message message, CommandOptions opts)
        {
            // Stopping removes the schedule entirely rather than pausing it; the success message
            // is returned even when no schedule existed.
            if (ScheduleManager.ScheduleTriggerExists(ConnectivityDriver.SCHEDULE_JOB_NAME))
            {
                ScheduleManager.RemoveSchedule(ConnectivityDriver.SCHEDULE_JOB_NAME);
            }
            message.Output = "Successfully stopped the connectivity schedule\n";
        }

        private void ProcessSweepCommand(Message message, CommandOptions opts)
        {
            // StoreLock is held for the whole sweep and formatting, which keeps other code locking
            // the store out until the output is built.
            lock (Store.StoreLock)
            {
                var results = Sweep();
                message.Output = "";
                var newLine = "";
                foreach (ConnectivityResult result in results ?? new List<ConnectivityResult>())
                {
                    // The separator goes before every entry except the first, then one newline
                    // closes the text. For example, two results give "Url (a) pingable? True\nUrl
                    // (b) pingable? False\n", and zero results give just "\n".
                    message.Output += string.Format("{0}Url ({1}) pingable? {2}",newLine, result.Entry.Target, result.Pingable);
                    newLine = "\n";
                }
                message.Output += "\n";
            }
        }


        private static string AddUrl(string url)
        {
            // Null or empty input is rejected before reaching the API.
            if ((string.IsNullOrEmpty(url)))
                return "URL was empty";
            // A false return from the API is reported as the URL already being present.
            return (ConnectivityApi.AddUrl(new ConnectivityEntry(){Target = url})) ? "Successfully added " + url: "The url " + url +" already exists";
        }

        private string RemoveUrl(string url)
        {
            // The API result is not inspected, so the reply is the same whether or not the URL was
            // stored.
            ConnectivityApi.RemoveUrl(url);
            return "Removed " + url;
        }

        private static ConnectivityResult PingUrl(ConnectivityEntry entry)
        {
            var target = entry.Target;
            Ping ping =  new Ping();
            var pingable = false;
            PingReply pingReply;
            long roundtripTime;
            try
            {
                // Exceptions from Send, such as an unresolvable host, fall to the catch below.
                pingReply = ping.Send(target);
                pingable = pingReply.Status == IPStatus.Success;
                // A reply with a non-success status keeps pingable false but still records its
                // round-trip time.
                roundtripTime = pingReply.RoundtripTime;
            } catch (Exception) {
                // -1 marks that no reply was received at all.
                roundtripTime = -1;
                _logger.Debug("Could not reach endpoint {0}", target);
            }
            // The long round-trip time is narrowed to int for the result.
            return new ConnectivityResult(entry, pingable, (int)roundtripTime);
        }
    }
}
