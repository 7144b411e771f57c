/*
 * Base type for the command-line option classes read by the CommandLine parser. It supplies the
 * shared -h/--help flag, the raw Arguments and the IsVerb mode. HandleHelp prints the usage text
 * built by GetUsage, with the heading from ConsoleListener, and returns true so the caller can
 * stop processing. Subclasses can override the no-op MapVerbs.
 */
using System;
using CommandLine;
using System.Diagnostics.CodeAnalysis;
using CommandLine.Text;

namespace Tallavel.Messaging
{
    public abstract class CommandOptions
    {
        #region Additional Class Properties

        public string[] Arguments { get; set; }

        #endregion

        #region "Command Line Options" Properties

        [Option('h', "help", HelpText = "Prints this help dialog")]
        public bool Help { get; set; }

        #endregion

        #region Universal Class Properties

        public bool IsVerb { get; set; }

        #endregion

        #region Build Usage Info String

        public string GetUsage()
        {
            var help = HelpText.AutoBuild(this, current =>
            {
                HelpText.DefaultParsingErrorsHandler(this, current);
            }, IsVerb);

            help.Heading = ConsoleListener.Instance.CommandLineHeader;

            // HelpText converts implicitly to a string here.
            return help;
        }

        #endregion

        public virtual void MapVerbs(string verb, object opts)
        {

        }

        public bool HandleHelp()
        {
            if (!Help) return false;
            Console.WriteLine(GetUsage());
            return true;
        }
    }
}
