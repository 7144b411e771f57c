/*
 * Handles a console command that runs a full cloud inventory scan on demand and reports the result
 * in the message's Output. With parameters, it runs and times the scan, then either writes the
 * returned entries as JSON to the file named by the output option or puts that JSON in Output.
 * Without parameters, Output gets the usage text. The JSON holds the inventory entries that
 * CloudApi returns, not the device entries uploaded with them.
 */
using Tallavel.Messaging;
using System;
using System.IO;
using CommandLine;
using CommandLine.Text;
using Tallavel.Utilities.JSON;
using Newtonsoft.Json;

namespace Tallavel.CloudInventoryModule.Utilities.Api
{
    class CloudInventoryConsoleOptions: CommandOptions
    {
        [Option('o', "output", HelpText = "Write the scan results to a file")]
        public string Output { get; set; }

        public static void ProcessMessage(Message message)
        {
            if (message.Parameters != null)
            {
                // Parameters must be this options type, or the cast throws.
                CloudInventoryConsoleOptions consoleParameters = (CloudInventoryConsoleOptions) message.Parameters;

                // When HandleHelp returns true, no scan runs.
                if (consoleParameters.HandleHelp())
                {
                    return;
                }

                DateTime start = DateTime.Now;
                var scan = CloudApi.RunCloudInventoryScan();

                if (scan != null)
                {
                    if (!string.IsNullOrEmpty(consoleParameters.Output))
                    {
                        try
                        {
                            File.WriteAllText(consoleParameters.Output, TallavelJsonConverter.ToJson(scan));
                            message.Output = "Successfully wrote results to " + consoleParameters.Output + "\n" + "Scan ran in " + (DateTime.Now - start).TotalMilliseconds + "ms\n";
                        }
                        catch (Exception e)
                        {
                            // A failed write does not undo the scan: a non-null result means the
                            // upload already got a response, and only the file is missing.
                            message.Output = "Exception while attempting to save file to " + consoleParameters.Output + ": " + e.Message;
                        }
                    }
                    else
                    {
                        message.Output = TallavelJsonConverter.ToJson(scan) + "\n" + "Scan ran in " + (DateTime.Now - start).TotalMilliseconds + "ms\n";
                    }
                    
                }
                else
                {
                    // Null covers a cancelled scan, an upload with no response and errors alike.
                    message.Output = "Surface scan against range fake args failed -- please check the logs\n";
                }
            }
            else
            {
                message.Output = new CloudInventoryConsoleOptions().GetUsage();
            }
        }
    }
}
