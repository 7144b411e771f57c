using System;
using System.Threading;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    /// <summary>
    /// The agent's console: each typed line goes to <see cref="Messenger"/> and its answer is printed.
    /// A second agent process sends its typed line as a <see cref="PipeMessage"/> instead, and gets the
    /// answer back on its own pipe.
    /// </summary>
    public class ConsoleListener
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private Thread _reader;
        private volatile bool _isListening;

        #endregion

        #region Singleton

        public static ConsoleListener Instance { get; } = new ConsoleListener();

        #endregion

        #region Properties

        public string CommandLineHeader => "Tallavel Agent Shell " + typeof(ConsoleListener).Assembly.GetName().Version;

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads lines from the console on a background thread until the input ends or <see cref="Stop"/>.
        /// </summary>
        public void Start()
        {
            if (_isListening)
            {
                return;
            }
            _isListening = true;
            var input = Console.In;
            _reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while (_isListening && (line = input.ReadLine()) != null)
                    {
                        var answer = Messenger.Instance.Process(line);
                        if (_isListening && !string.IsNullOrEmpty(answer))
                        {
                            Console.Out.Write(answer.EndsWith("\n") ? answer : answer + "\n");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A reader that was stopped, or is aborted as the process ends, reports nothing:
                    // a post made while the runtime shuts down never returns and holds the process.
                    if (_isListening && !(ex is ThreadAbortException))
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "The console listener stopped");
                    }
                }
            }) { IsBackground = true, Name = "ConsoleListener" };
            _reader.Start();
        }

        /// <summary>
        /// Stops answering typed lines (a read already waiting ends with the process).
        /// </summary>
        public void Stop()
        {
            _isListening = false;
        }

        /// <summary>
        /// Answers a console line sent by another agent process: runs <see cref="PipeMessage.Message"/>
        /// and writes the answer, under the same command, to the sender's pipe (<see cref="PipeMessage.Source"/>).
        /// Returns false, doing nothing, when the message is not a ConsoleListener message.
        /// </summary>
        public bool ProcessPipeMessage(PipeMessage message)
        {
            if (!message.IsConsoleListenerMessage)
            {
                return false;
            }
            var answer = Messenger.Instance.Process(message.Message);
            new PipeWriter(message.Source).Write(new PipeMessage(Pipes.DEFAULT_PIPE_NAME, message.Command, answer ?? ""));
            return true;
        }

        #endregion
    }
}
