using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    /// <summary>
    /// Listens on a named pipe and hands each <see cref="PipeMessage"/> (one per connection, as JSON)
    /// to an action, one at a time, on its own background thread. Byte mode and default security,
    /// so it works under Mono too (a Unix socket there).
    /// </summary>
    public class PipeListener : IDisposable
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly Action<PipeMessage> _action;
        private readonly object _sync = new object();
        private NamedPipeServerStream _server;
        private bool _isListening;

        #endregion

        public PipeListener(string pipeName, Action<PipeMessage> action)
        {
            PipeName = pipeName;
            _action = action;
        }

        public string PipeName { get; }

        #region Public Methods

        /// <summary>
        /// The pipe exists when this returns, so a writer may connect at once.
        /// </summary>
        public void StartListener()
        {
            lock (_sync)
            {
                if (_isListening)
                {
                    return;
                }
                _server = CreateServer();
                _isListening = true;
            }
            new Thread(Listen) { IsBackground = true, Name = "PipeListener " + PipeName }.Start();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _isListening = false;
                _server?.Dispose();
            }
        }

        #endregion

        #region Private Methods

        private NamedPipeServerStream CreateServer()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    NamedPipeServerStream server;
                    lock (_sync)
                    {
                        if (!_isListening)
                        {
                            return;
                        }
                        server = _server;
                    }

                    try
                    {
                        // Disposing the server ends this wait.
                        server.WaitForConnectionAsync().Wait();
                        // The next instance exists before this one closes: under Mono, closing the
                        // last one drops a writer that connects in between.
                        lock (_sync)
                        {
                            if (!_isListening)
                            {
                                return;
                            }
                            _server = CreateServer();
                        }

                        string json;
                        using (server)
                        using (var reader = new StreamReader(server, Encoding.UTF8))
                        {
                            json = reader.ReadToEnd();
                        }
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            _action(PipeMessage.FromJson(json));
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (_sync)
                        {
                            // A listener that was disposed, or is aborted as the process ends, reports nothing:
                            // a post made while the runtime shuts down never returns and holds the process.
                            if (!_isListening || ex is ThreadAbortException)
                            {
                                return;
                            }
                            if (_server == server)
                            {
                                server.Dispose();
                                _server = CreateServer();
                            }
                        }
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "Could not take a message from the pipe {0}", PipeName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_isListening && !(ex is ThreadAbortException))
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Stopped listening on the pipe {0}", PipeName);
                }
            }
        }

        #endregion
    }
}
