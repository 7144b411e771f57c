using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    /// <summary>
    /// Sends one <see cref="PipeMessage"/> per connection to a <see cref="PipeListener"/>.
    /// </summary>
    public class PipeWriter
    {
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const int CONNECT_TIMEOUT_MS = 3000;

        #endregion

        public PipeWriter(string pipeName)
        {
            PipeName = pipeName;
        }

        public string PipeName { get; }

        /// <summary>
        /// Writes the message, marked with this process's id when it carries none. Returns false when
        /// no listener answers within a few seconds or the write fails.
        /// </summary>
        public bool Write(PipeMessage message)
        {
            try
            {
                if (!message.HasSourcePid)
                {
                    message.SourcePid = Process.GetCurrentProcess().Id;
                }
                var bytes = Encoding.UTF8.GetBytes(message.ToJson());
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(CONNECT_TIMEOUT_MS);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
                return true;
            }
            catch (TimeoutException)
            {
                _logger.Warn("Nothing listens on the pipe {0}", PipeName);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Could not write to the pipe {0}", PipeName);
            }
            return false;
        }
    }
}
