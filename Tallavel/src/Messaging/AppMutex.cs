/*
 * Creates, probes and releases named Windows mutexes whose names carry the directory the executing
 * assembly runs from, so copies installed in different folders get different names. CreateMutex
 * builds a security descriptor granting full control to the users group, the current user and the
 * system account, then creates or opens the mutex. The calling thread owns it only when createdNew
 * comes back true, which tells whether isOwner should be true when the mutex is later passed to
 * DisposeMutex. GetMutex and MutexExists only open an existing mutex, and WaitForMutex polls
 * MutexExists until the mutex appears or the timeout expires, never acquiring it.
 */
using NLog;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Tallavel.Messaging
{
    /// <summary>
    /// Static class that provides methods for safely creating and destroying an app mutex
    /// </summary>
    public static class AppMutex
    {
        #region Constants

        private const bool USE_FILE_CONCURRENCY = false;

        #endregion

        #region Private Members

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Properties
        /// <summary>
        /// The three names share the directory suffix but differ in prefix, so the app, tray and
        /// service each get their own mutex; the Global\ prefix puts them in the machine-wide
        /// kernel namespace, visible across user sessions.
        /// </summary>
        public static readonly string DefaultAppMutexName = @"Global\AgentShellMutex-" + GetAssemblyPathForMutex();
        public static readonly string DefaultTrayMutexName = @"Global\AgentShellTrayMutex-" + GetAssemblyPathForMutex();
        public static readonly string DefaultServiceMutexName = @"Global\AgentShellServiceMutex-" + GetAssemblyPathForMutex();
        #endregion

        #region Static Methods

        internal static string GetAssemblyPathForMutex()
        {
            // Windows treats a backslash in a mutex name as a namespace separator, so separators
            // become dashes and colons and spaces are dropped, leaving Global\ as the only
            // backslash. For example, C:\Program Files\Agent becomes CProgramFiles-Agent.
            return System.IO.Path.GetDirectoryName(IoUtility.AssemblyGetFileFullName(System.Reflection.Assembly.GetExecutingAssembly()))
                .Replace(@":", "")
                .Replace(@" ", "")
                .Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "-")
                .Replace(System.IO.Path.AltDirectorySeparatorChar.ToString(), "-");
        }

        /// <summary>
        /// Safely disposes of a mutex without throwing exceptions
        /// </summary>
        /// <param name="mutex">mutex to delete</param>
        /// <param name="isOwner">is the current thread the owner of the mutex</param>
        public static void DisposeMutex(Mutex mutex, string mutexName, bool isOwner)
        {
            if (mutex != null)
            {
                // A null mutex, as CreateMutex returns on failure, is ignored. ReleaseMutex throws
                // when the calling thread does not own the mutex, so it is tried only for owners
                // and any failure is swallowed; Dispose then closes this handle either way.
                if (isOwner)
                {
                    try
                    {
                        mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    mutex.Dispose();
                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Attempts to create a mutex for use by the shell.
        /// </summary>
        /// <returns>A valid instance of a mutex if one exists, null if not.</returns>
        public static Mutex CreateMutex(string mutexName, out bool createdNew, out object syncLock)
        {
            syncLock = null;
            try
            {
                _logger.Debug("MutexName={0}", mutexName);
                // syncLock is assigned before the mutex is built, so if a later step fails the
                // caller still gets it back alongside a null mutex.
                syncLock = ConcurrencyUtility.FilePathGetSyncLock(mutexName);
                MutexSecurity security = new MutexSecurity();
                // Each access rule is added in its own try, so failing to resolve one account only
                // drops that rule and the mutex is still created with the others.
                try
                {
                    NTAccount account =
                        (NTAccount)
                            IoUtility.DefaultSecurityUsers.Translate(
                                typeof(NTAccount)); // Built-in users group on all versions of Windows
                    security.AddAccessRule(new MutexAccessRule(account, MutexRights.FullControl, AccessControlType.Allow));
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not add app-mutex access for the user groups");

                }
                try
                {
                    security.AddAccessRule(new MutexAccessRule(IoUtility.DefaultSecurityCurrentUser,
                        MutexRights.FullControl, AccessControlType.Allow));
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not add app-mutex access for the current user");
                }
                try
                {
                    security.AddAccessRule(new MutexAccessRule(IoUtility.DefaultSecuritySystem, MutexRights.FullControl,
                        AccessControlType.Allow));
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "Could not add app-mutex access for the system account");
                }
                // With initiallyOwned true the thread gets ownership only if this call created the
                // mutex; if it already existed, createdNew is false and the mutex is opened
                // without being acquired.
                return new Mutex(true, mutexName, out createdNew, security);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "MutexName={0}", mutexName);
            }

            createdNew = false;
            return null;
        }

        public static Mutex GetMutex()
        {
            return GetMutex(DefaultAppMutexName);
        }

        public static Mutex GetMutex(string mutexName)
        {
            try
            {
                Mutex outMutex;
                // TryOpenExisting leaves outMutex null when no mutex has that name; when one
                // exists but cannot be opened with the needed rights it throws, and the catch
                // below also returns null, so callers see both cases as absent.
                Mutex.TryOpenExisting(mutexName, out outMutex);
                return outMutex;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "MutexName={0}", mutexName);
            }
            return null;
        }

        public static bool MutexExists()
        {
            return MutexExists(DefaultAppMutexName);
        }

        public static bool MutexExists(string mutexName)
        {
            // The handle only proves existence and is disposed at once; using accepts null, so a
            // missing mutex just returns false.
            using (Mutex mut = GetMutex(mutexName))
            {
                return mut != null;
            }
        }

        public static bool WaitForMutex()
        {
            // Overloads without a TimeSpan pass false for treatDefaultAsInfinite and the TimeSpan
            // overloads pass true; how the flag and timeout decide expiry is left to
            // TimeSpanUtility.IsTimeoutExpired. A call with no arguments binds here, because C#
            // prefers a candidate that omits no optional parameters.
            return WaitForMutex(DefaultAppMutexName, Timeout.InfiniteTimeSpan, false);
        }
        public static bool WaitForMutex(TimeSpan timeout = new TimeSpan())
        {
            return WaitForMutex(DefaultAppMutexName, timeout, true);
        }

        public static bool WaitForMutex(string mutexName)
        {
            return WaitForMutex(mutexName, Timeout.InfiniteTimeSpan, false);
        }

        public static bool WaitForMutex(string mutexName, int timeoutMilliseconds = Timeout.Infinite)
        {
            return WaitForMutex(mutexName, TimeSpanUtility.TimeoutTimeSpanFromTimeout(timeoutMilliseconds), false);
        }

        public static bool WaitForMutex(string mutexName, TimeSpan timeout = new TimeSpan())
        {
            return WaitForMutex(mutexName, timeout, true);
        }

        private static bool WaitForMutex(string mutexName, TimeSpan timeout, bool treatDefaultAsInfinite)
        {
            try
            {
                bool IsFirstIteration = true;
                DateTime start = DateTime.Now;
                // The do-while checks at least once even when the timeout has already passed,
                // returns true on the first check that finds the mutex, and otherwise sleeps
                // ConcurrencyUtility.SleepDuration between checks; only the first miss is logged.
                do
                {
                    if (MutexExists(mutexName))
                    {
                        return true;
                    }
                    else
                    {
                        if (IsFirstIteration)
                        {
                            _logger.Debug("MutexName={0}; Timeout={1}; TreatDefaultAsInfinite={2}", mutexName, timeout.ToString(), treatDefaultAsInfinite);
                            IsFirstIteration = false;
                        }
                        Thread.Sleep(ConcurrencyUtility.SleepDuration);
                    }
                } while (!TimeSpanUtility.IsTimeoutExpired(start, timeout, treatDefaultAsInfinite));
                _logger.Debug("Finished: MutexName={0}", mutexName);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }
            // Reached when the timeout expires without the mutex appearing, or after any
            // exception.
            return false;
        }

        #endregion
    }
}
