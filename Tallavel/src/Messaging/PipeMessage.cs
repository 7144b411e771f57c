/*
 * Message carried over a named pipe: a command, optional data lines, a free-form payload, and the
 * sender's name, process id and intended target. It round-trips through JSON with Newtonsoft, and
 * the computed flags marked JsonIgnore stay out of the text. IsConsoleListenerMessage accepts a
 * message only when it targets the console listener, names a positive source pid, and that process
 * appears to run the same program as this one. The check on the process runs once per pid and is
 * cached until SourcePid changes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Tallavel.Utilities;

namespace Tallavel.Messaging
{
    public class PipeMessage
    {
        public const string TARGET_CONSOLE_LISTENER = "ConsoleListener";

        public string Command { get; set; }
        public IList<string> Data { get; set; }

        [JsonIgnore]
        public bool HasData => Data != null && Data.Count > 0;

        public string Message { get; set; }

        public object Payload { get; set; }

        public string Source { get; set; }

        private int _sourcePid;
        public int SourcePid
        {
            get
            {
                return _sourcePid;
            }
            set
            {
                _sourcePid = value;
                // Clearing the cache makes the next IsSourceProcessValid read check the new pid
                // instead of returning the old verdict.
                _isSourceProcessValidated = null;
            }
        }

        [JsonIgnore]
        public bool HasSourcePid => SourcePid > 0;

        public string Target { get; set; }

        [JsonIgnore]
        public bool HasTarget => !string.IsNullOrEmpty(Target);

        [JsonIgnore]
        public bool IsConsoleListenerTarget => HasTarget && string.Compare(Target, TARGET_CONSOLE_LISTENER, true) == 0;

        [JsonIgnore]
        public bool IsConsoleListenerMessage
        {
            get
            {
                if (!IsConsoleListenerTarget)
                {
                    return false;
                }

                if (!HasSourcePid)
                {
                    return false;
                }

                return IsSourceProcessValid;
            }
        }

        private bool? _isSourceProcessValidated;
        [JsonIgnore]
        public bool IsSourceProcessValid
        {
            get
            {
                // Any cached true or false is returned as is; the process lookup runs only after
                // construction or a pid change.
                if (_isSourceProcessValidated != null) return _isSourceProcessValidated.Value;

                if (HasSourcePid)
                {
                    try
                    {
                        using (var process = Process.GetProcessById(SourcePid))
                        using (var currentProcess = Process.GetCurrentProcess())
                        {
                            // Under Mono another process's name is the runtime's (mono-sgen): its command
                            // line names the program it runs.
                            var commandLine = $"/proc/{SourcePid}/cmdline";
                            // The names match case-insensitively, or under Mono an argument of the
                            // sender's NUL-separated command line does. For example,
                            // "/opt/app/Tallavel.exe" reduces to "Tallavel", which matches a
                            // current process named "tallavel".
                            _isSourceProcessValidated = string.Compare(process.ProcessName, currentProcess.ProcessName, true) == 0
                                || (File.Exists(commandLine) && File.ReadAllText(commandLine).Split('\0')
                                    .Any(arg => string.Compare(Path.GetFileNameWithoutExtension(arg), currentProcess.ProcessName, true) == 0));
                        }
                    }
                    catch
                    {
                        // A pid with no running process makes GetProcessById throw, and that, like
                        // an unreadable command line, counts as invalid.
                        _isSourceProcessValidated = false;
                    }
                }
                else
                {
                    _isSourceProcessValidated = false;
                }

                return _isSourceProcessValidated.Value;
            }
        }

        /// <summary>
        /// Data starts as an empty list and SourcePid at 0, so a new message has no source pid
        /// until one is set.
        /// </summary>
        public PipeMessage(string source, string command, string message = "", string target = "")
        {
            Command = command;
            Source = source;
            Message = message;
            Target = target;

            Data = new List<string>();
        }

        public void AddData(string entry)
        {
            if (Data == null)
            {
                Data = new List<string>();
            }
            Data.Add(entry);
        }

        public static PipeMessage FromJson(string json)
        {
            // A byte order mark at the start of the text is trimmed before parsing.
            return JsonConvert.DeserializeObject<PipeMessage>(StringUtility.TrimBom(json, false));
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
