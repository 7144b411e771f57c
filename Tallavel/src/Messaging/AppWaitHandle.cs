/*
 * Manages a named, manual-reset event that lets separate processes signal one another, by default
 * under a name in the Global\ namespace so other sessions can open it. CreateWaitHandle creates or
 * opens the event with an access list, GetWaitHandle opens one that already exists, and
 * WaitForHandleSet polls until the event appears and then blocks until it is set or time runs out.
 * DisposeWaitHandle resets the event if the caller owns it and then releases it. Every failure is
 * logged and sent to telemetry, and the method returns null or false rather than throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NLog;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.Messaging
{
    public static class AppWaitHandle
    {
        #region Constants

        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide kernel namespace rather than the
        /// per-session one.
        /// </summary>
        public static readonly string DefaultAppHandleName = $@"Global\AgentShellHandle-{AppMutex.GetAssemblyPathForMutex()}";

        #endregion

        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const bool USE_FILE_CONCURRENCY = false;

        #endregion

        #region Public Static Methods

        /// <summary>
        /// A null handle is a no-op. Failures in the reset and dispose steps are caught separately,
        /// so a failed reset still lets the handle be disposed.
        /// </summary>
        public static void DisposeWaitHandle(EventWaitHandle waitHandle, string waitHandleName, bool isOwner)
        {
            // Skip null
            if (waitHandle == null)
                return;

            /* ***************************
             * ** Organize the End Game ***
             * ***************************/

            // Set the handle back to non-signaled if we are the owner.
            if (isOwner)
            {
                // The event is manual-reset, so it stays signaled until reset. Resetting before
                // the handle is closed stops other processes that still hold it from seeing a
                // stale set state.
                try
                {
                    _ = waitHandle.Reset();
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e);
                }
            }

            // Close the handle
            try
            {
                waitHandle.Dispose();
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e);
            }
        }

        /// <summary>
        /// When an event with this name already exists, createdNew is false, the existing event is
        /// opened, and initialState and the access list have no effect. On any failure the method
        /// returns null with createdNew false, and syncLock may already have been assigned.
        /// </summary>
        public static EventWaitHandle CreateWaitHandle(string handleName, bool initialState, out bool createdNew, out object syncLock)
        {
            // Out parameters must be assigned on every path, including the catch path below.
            syncLock = null;

            try
            {
                _logger.Debug("HandleName={0}; InitialState={1}", handleName, initialState);

                syncLock = ConcurrencyUtility.FilePathGetSyncLock(handleName);

                var security = new EventWaitHandleSecurity();

                // Each access rule is added in its own try block, so an identity that cannot be
                // resolved does not keep the others from being granted.
                try
                {
                    // Translate throws if the identity cannot be mapped to an account name; the
                    // catch below handles that.
                    var whUsers = (NTAccount)(IoUtility.DefaultSecurityUsers.Translate(typeof(NTAccount)));
                    security.AddAccessRule(new EventWaitHandleAccessRule(whUsers, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "Could not add app-wait-handle access for the user groups");
                }

                try
                {
                    security.AddAccessRule(new EventWaitHandleAccessRule(IoUtility.DefaultSecurityCurrentUser, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "Could not add app-wait-handle access for the current user");
                }

                try
                {
                    security.AddAccessRule(new EventWaitHandleAccessRule(IoUtility.DefaultSecuritySystem, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "Could not add app-wait-handle access for the system account");
                }

                // With ManualReset, one Set releases every waiter, and the event stays signaled
                // until Reset is called.
                return new EventWaitHandle(initialState, EventResetMode.ManualReset, handleName, out createdNew, security);
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "HandleName={0}", handleName);
            }

            // Reached only after an exception, when the constructor never assigned createdNew.
            createdNew = false;
            return null;
        }

        public static EventWaitHandle GetWaitHandle()
        {
            return GetWaitHandle(DefaultAppHandleName);
        }

        public static EventWaitHandle GetWaitHandle(string handleName)
        {
            try
            {
                // TryOpenExisting returns false and leaves returnHandle null when no event has
                // this name. Modify allows Set and Reset, and Synchronize allows waiting, so
                // checking the null handle is enough.
                EventWaitHandle.TryOpenExisting(handleName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, out var returnHandle);

                return returnHandle;
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e, "HandleName={0}", handleName);
            }

            return null;
        }

        public static bool WaitHandleExists()
        {
            return WaitHandleExists(DefaultAppHandleName);
        }

        /// <summary>
        /// The handle is opened and disposed straight away, so the result only reflects that
        /// moment. A using block on null is allowed.
        /// </summary>
        public static bool WaitHandleExists(string handleName)
        {
            using (var waitHandle = GetWaitHandle(handleName))
            {
                return waitHandle != null;
            }
        }

        public static bool WaitForHandleSet()
        {
            return WaitForHandleSet(DefaultAppHandleName, Timeout.InfiniteTimeSpan, false);
        }

        /// <summary>
        /// The millisecond overloads pass false for treatDefaultAsInfinite. Timeout.Infinite (-1)
        /// is converted to an infinite span.
        /// </summary>
        public static bool WaitForHandleSet(int timeoutMilliseconds = Timeout.Infinite)
        {
            return WaitForHandleSet(DefaultAppHandleName, TimeSpanUtility.TimeoutTimeSpanFromTimeout(timeoutMilliseconds, TimeSpanIntervals.Milliseconds), false);
        }

        /// <summary>
        /// The TimeSpan overloads pass true for treatDefaultAsInfinite to the timeout helpers used
        /// by the polling loop.
        /// </summary>
        public static bool WaitForHandleSet(TimeSpan timeout = default)
        {
            return WaitForHandleSet(DefaultAppHandleName, timeout, true);
        }

        public static bool WaitForHandleSet(string handleName)
        {
            return WaitForHandleSet(handleName, Timeout.InfiniteTimeSpan, false);
        }

        public static bool WaitForHandleSet(string handleName, int timeoutMilliseconds = Timeout.Infinite)
        {
            return WaitForHandleSet(handleName, TimeSpanUtility.TimeoutTimeSpanFromTimeout(timeoutMilliseconds, TimeSpanIntervals.Milliseconds), false);
        }

        public static bool WaitForHandleSet(string handleName, TimeSpan timeout = default)
        {
            return WaitForHandleSet(handleName, timeout, true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Waits for the event wait handle to become signaled.
        /// </summary>
        private static bool WaitForHandleSet(string handleName, TimeSpan timeout, bool treatDefaultAsInfinite)
        {
            // Polls until the named event exists and then makes a single WaitOne on it, returning
            // that result without retrying if the wait times out. If the event never appears
            // before IsTimeoutExpired reports expiry, or anything throws, the result is false.
            try
            {
                var isFirst = true;

                // The start time is captured once, so every remaining-time check and expiry check
                // measures from the first attempt, including time spent polling.
                var waitStart = DateTime.Now;

                do
                {
                    using (var waitHandle = GetWaitHandle(handleName))
                    {
                        // The remaining time is computed from waitStart, so time already spent
                        // polling is taken into account before waiting on the found event.
                        if (waitHandle != null)
                        {
                            /* *************************************
                             * ** Calculate the new wait interval ***
                             * *************************************/

                            timeout = TimeSpanUtility.GetTimeoutRemaining(waitStart, timeout, treatDefaultAsInfinite);
                            _logger.Debug("Handle Found: HandleName={0}; Timeout={1}; TreatDefaultAsInfinite={2}", handleName, timeout.ToString(), treatDefaultAsInfinite);

                            var isSet = false;

                            try
                            {
                                // Assigning isSet inside the return lets the finally block log the
                                // real outcome. If WaitOne throws, it logs false. Returning here
                                // also disposes the handle through the using block.
                                return isSet = waitHandle.WaitOne(timeout);
                            }
                            finally
                            {
                                _logger.Debug("Finished: HandleName={0}; IsSet={1}", handleName, isSet);
                            }
                        }
                    }

                    // "Not found" is logged only on the first miss, so repeated polls do not flood
                    // the log.
                    if (isFirst)
                    {
                        _logger.Debug("Handle Not Found: HandleName={0}; Timeout={1}; TreatDefaultAsInfinite={2}", handleName, timeout.ToString(), treatDefaultAsInfinite);
                        isFirst = false;
                    }

                    // Pauses between open attempts so the loop does not spin while the event is
                    // still missing.
                    Thread.Sleep(ConcurrencyUtility.SleepDuration);
                } while (!TimeSpanUtility.IsTimeoutExpired(waitStart, timeout, treatDefaultAsInfinite));
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
                _logger.Error(e);
            }

            return false;
        }

        #endregion
    }
}
