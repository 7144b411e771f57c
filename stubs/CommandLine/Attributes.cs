// Stand-in for CommandLineParser 1.9's option attributes (that API is not served): only what the agent calls.
using System;

namespace CommandLine
{
    /// <summary>
    /// Marks a property as an option: <c>-x</c> (short name) or <c>--long</c>. A bool property is a
    /// switch; any other takes the next argument as its value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }

        public string LongName { get; }

        public string HelpText { get; set; }

        /// <summary>
        /// Options that name the same set can't be given together.
        /// </summary>
        public string MutuallyExclusiveSet { get; set; }
    }

    /// <summary>
    /// Marks a property as a verb: when the verb is the first word, the parser creates the
    /// property's object and parses the rest of the arguments into it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }

        public string HelpText { get; set; }
    }
}
