// Stand-in for CommandLineParser 1.9's Parser (that API is not served): the one parse call the agent makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CommandLine
{
    public class Parser
    {
        public static Parser Default { get; } = new Parser();

        // The errors of the last parse of each options object, for HelpText.
        private static readonly ConditionalWeakTable<object, List<string>> _errors = new ConditionalWeakTable<object, List<string>>();

        /// <summary>
        /// Fills the options' properties from the arguments. A first word that names a verb gets a new
        /// object of its property's type, which takes the rest of the arguments, and is passed to
        /// <paramref name="onVerbCommand"/>. Returns false on an unknown option or word, a missing
        /// value, or two options of one mutually exclusive set; the errors go into the usage text.
        /// </summary>
        public bool ParseArguments(string[] args, object options, Action<string, object> onVerbCommand)
        {
            var errors = new List<string>();
            _errors.Remove(options);
            _errors.Add(options, errors);

            var target = options;
            var sets = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("-") || arg == "-" || arg == "--")
                {
                    var verb = target == options && i == 0 ? GetVerbs(options.GetType()).FirstOrDefault(v => v.Value.LongName == arg) : default;
                    if (verb.Key == null)
                    {
                        errors.Add($"Unknown argument '{arg}'.");
                        continue;
                    }
                    target = verb.Key.GetValue(options) ?? Activator.CreateInstance(verb.Key.PropertyType);
                    verb.Key.SetValue(options, target);
                    onVerbCommand?.Invoke(arg, target);
                    sets.Clear();
                    continue;
                }

                var isLong = arg.StartsWith("--");
                var name = isLong ? arg.Substring(2) : arg.Substring(1);
                string value = null;
                var equals = name.IndexOf('=');
                if (isLong && equals > 0)
                {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }

                var option = GetOptions(target.GetType()).FirstOrDefault(o => isLong ? o.Value.LongName == name : name.Length == 1 && o.Value.ShortName == name[0]);
                if (option.Key == null)
                {
                    errors.Add($"Unknown option '{arg}'.");
                    continue;
                }

                var set = option.Value.MutuallyExclusiveSet;
                if (set != null)
                {
                    if (sets.TryGetValue(set, out var other) && other != option.Value.LongName)
                    {
                        errors.Add($"Options '--{other}' and '--{option.Value.LongName}' can't be given together.");
                    }
                    sets[set] = option.Value.LongName;
                }

                if (option.Key.PropertyType == typeof(bool))
                {
                    option.Key.SetValue(target, true);
                    continue;
                }

                if (value == null)
                {
                    if (i + 1 >= args.Length)
                    {
                        errors.Add($"Option '{arg}' needs a value.");
                        continue;
                    }
                    value = args[++i];
                }

                try
                {
                    var type = Nullable.GetUnderlyingType(option.Key.PropertyType) ?? option.Key.PropertyType;
                    option.Key.SetValue(target, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type));
                }
                catch (Exception)
                {
                    errors.Add($"Option '{arg}' can't take the value '{value}'.");
                }
            }

            return errors.Count == 0;
        }

        internal static IList<string> GetErrors(object options)
        {
            return _errors.TryGetValue(options, out var errors) ? errors : new List<string>();
        }

        internal static IEnumerable<KeyValuePair<PropertyInfo, OptionAttribute>> GetOptions(Type type)
        {
            return Attributed<OptionAttribute>(type);
        }

        internal static IEnumerable<KeyValuePair<PropertyInfo, VerbOptionAttribute>> GetVerbs(Type type)
        {
            return Attributed<VerbOptionAttribute>(type);
        }

        private static IEnumerable<KeyValuePair<PropertyInfo, T>> Attributed<T>(Type type) where T : Attribute
        {
            return type.GetProperties()
                       .Select(p => new KeyValuePair<PropertyInfo, T>(p, p.GetCustomAttribute<T>(true)))
                       .Where(p => p.Value != null);
        }
    }
}
