// Stand-in for CommandLineParser 1.9's CommandLine.Text.HelpText (that API is not served): the usage text the agent prints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommandLine.Text
{
    /// <summary>
    /// Called by <see cref="HelpText.AutoBuild"/> when the last parse of the options failed.
    /// </summary>
    public delegate void HandleParsingErrorsDelegate(HelpText current);

    public class HelpText
    {
        private readonly List<string> _errors = new List<string>();
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        public string Heading { get; set; }

        /// <summary>
        /// Usage text for an options object: its verbs (when <paramref name="verbsIndex"/>) and its
        /// options, each with its help text. <paramref name="onError"/> runs when the object's last
        /// parse failed.
        /// </summary>
        public static HelpText AutoBuild(object options, HandleParsingErrorsDelegate onError, bool verbsIndex)
        {
            var help = new HelpText();
            var type = options.GetType();
            if (verbsIndex)
            {
                foreach (var verb in Parser.GetVerbs(type))
                {
                    help._entries.Add(new KeyValuePair<string, string>(verb.Value.LongName, verb.Value.HelpText));
                }
            }
            foreach (var option in Parser.GetOptions(type))
            {
                help._entries.Add(new KeyValuePair<string, string>($"-{option.Value.ShortName}, --{option.Value.LongName}", option.Value.HelpText));
            }

            if (Parser.GetErrors(options).Count > 0)
            {
                onError?.Invoke(help);
            }
            return help;
        }

        /// <summary>
        /// Adds the errors of the options' last parse to the usage text.
        /// </summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            current._errors.AddRange(Parser.GetErrors(options));
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(Heading))
            {
                text.AppendLine(Heading).AppendLine();
            }
            if (_errors.Count > 0)
            {
                text.AppendLine("ERROR(S):");
                _errors.ForEach(e => text.AppendLine("  " + e));
                text.AppendLine();
            }
            var width = _entries.Select(e => e.Key.Length).DefaultIfEmpty(0).Max() + 4;
            foreach (var entry in _entries)
            {
                text.AppendLine("  " + entry.Key.PadRight(width) + entry.Value);
            }
            return text.ToString();
        }

        public static implicit operator string(HelpText help)
        {
            return help?.ToString();
        }
    }
}
