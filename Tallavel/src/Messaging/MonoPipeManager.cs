/*
 * The purpose of this file is to use mkfifo to manually named pipes in mono on the Posix platform
 * because .net doesn't handle this properly.
 */

using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    /// <summary>
    /// For Mono we should be using Posix named Pipes which is represented by a file.
    /// </summary>
    public static class MonoPipeManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only as a lock object, never waited on; it guards both the Streams cache and the
        /// creation and deletion of pipe files.
        /// </summary>
        private static Mutex Mutex { get; set; }
        private static IDictionary<string, FileStream> Streams { get; set; }


        static MonoPipeManager()
        {
            Mutex = new Mutex();
            Streams = new Dictionary<string, FileStream>();
        }

        public static string GetPipePath(string pipeName)
        {
            return Path.Combine(IoUtility.GetCommonTempPath(true), "pipes", pipeName);
        }

        /// <summary>
        /// Without overwrite an existing pipe file is kept as is; with it, the file and any cached
        /// stream are removed and the fifo is made again.
        /// </summary>
        public static void CreatePipe(string pipeName, bool overwrite = false)
        {
            lock (Mutex)
            {
                try
                {
                    var file = GetPipePath(pipeName);

                    var exists = IoUtility.FileExists(file);

                    // if the overwrite flag is specified make sure the file isn't already there.
                    if (exists && !overwrite)
                    {
                        return;
                    }
                    // if we need to recreate, lets delete it first
                    if (exists)
                    {
                        // Takes the same lock again, which is allowed because lock is reentrant on
                        // the same thread.
                        DisposePipe(pipeName);
                    }

                    // Checked again because DisposePipe swallows its own errors, so the old file
                    // may still be there.
                    exists = IoUtility.FileExists(file);
                    if (!exists)
                    {
                        IoUtility.DirectoryCreate(Path.GetDirectoryName(file));
                        // Waits up to 5 seconds; a failure shows up only as the file still
                        // missing, which the next line detects.
                        ProcessUtilities.RunProcess("mkfifo", file, wait: System.TimeSpan.FromSeconds(5));
                        exists = IoUtility.FileExists(file);
                    }

                    if (exists)
                    {
                        // give everyone permissions to write
                        // if this is not the case then the admin run jobs will break
                        IoUtility.FileSetAccessControl(file, access: FileSystemRights.FullControl);
                    }
                    else
                    {
                        _logger.Error("Could not find the pipe file {0}", file);
                    }
                }
                catch (System.Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "There was an exception while trying to create the named pipe '{0}'", pipeName);
                }
            }
        }

        public static void DisposePipe(string pipeName)
        {
            lock (Mutex)
            {
                try
                {
                    var file = GetPipePath(pipeName);

                    // dispose of the file if it's there
                    if (IoUtility.FileExists(file))
                    {
                        IoUtility.FileDelete(file);
                    }

                    // and of its cached stream, which would still write to the deleted pipe
                    if (Streams.TryGetValue(pipeName, out var stream))
                    {
                        Streams.Remove(pipeName);
                        stream.Dispose();
                    }
                }
                catch (System.Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "There was an exception while trying to dispose the named pipe '{0}'", pipeName);
                }
            }
        }

        public static void Dispose()
        {
            // Resolves the pipes directory itself; it is deleted only when no pipe files remain in
            // it.
            var directory = GetPipePath(string.Empty);

            // if the pipes dir is empty then delete it on exit
            if (IoUtility.DirectoryExists(directory) && IoUtility.DirectoryIsEmpty(directory))
            {
                IoUtility.DirectoryDelete(directory, true);
            }
        }

        public static FileStream GetStream(string pipeName)
        {
            var path = GetPipePath(pipeName);

            // verify the pipe file exists
            if (!System.IO.File.Exists(path))
            {
                throw new FileNotFoundException("Could not find pipe file", pipeName);
            }

            lock (Mutex)
            {
                if (!Streams.ContainsKey(pipeName))
                {
                    Streams[pipeName] = new FileStream(path, FileMode.Truncate, System.IO.FileAccess.ReadWrite,
                        FileShare.None);
                }
                else if (!Streams[pipeName].CanWrite)
                {
                    Streams[pipeName].Close();
                    Streams[pipeName].Dispose();
                    Streams[pipeName] = new FileStream(path, FileMode.Truncate);
                }

                return Streams[pipeName];
            }
        }
    }
}
