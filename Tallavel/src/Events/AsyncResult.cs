using System;
using System.Threading;
using Tallavel.Types;
using Tallavel.Utilities;

namespace Tallavel.Events
{
    /// <summary>
    ///     Essentially mimics a implementation of IAsyncResult that relies on callbacks to
    ///     signal completion.
    /// </summary>
    public class AsyncResult : DisposableBase, IAsyncResult
    {
        private readonly AsyncCallback _callback;
        private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);

        private Boolean _isCompletedSynchronously;
        private Boolean _isCompleted;
        private Exception _exception;

        protected readonly Object SyncRoot = new Object();

        /// <summary>
        ///     Creates a new AsyncResult object
        /// </summary>
        /// <param name="callback">Callback to call when this object has completed</param>
        /// <param name="state">State passed in with the object</param>
        /// <param name="isCompleted">True to consider this object already completed</param>
        public AsyncResult(AsyncCallback callback = null, Object state = null, Boolean isCompleted = false)
        {
            // A result created already completed has its handle set at once, but its callback is
            // never invoked, because SignalCompletion is not called.
            _callback = callback;
            AsyncState = state;
            _isCompleted = isCompleted;
            _isCompletedSynchronously = isCompleted;
            if (isCompleted)
            {
                _waitHandle.Set();
            }
        }

        /// <summary>
        ///     A user-defined object that qualifies or contains information about an
        ///     asynchronous operation.
        /// </summary>
        public Object AsyncState { get; }

        /// <summary>
        ///     A WaitHandle that is used to wait for an asynchronous operation to complete.
        /// </summary>
        public WaitHandle AsyncWaitHandle => _waitHandle;

        /// <summary>
        ///     Indicates whether the synchronous completion of this object
        /// </summary>
        public Boolean CompletedSynchronously
        {
            // Getters read without taking SyncRoot. Only the writes are locked.
            get => _isCompletedSynchronously;
            private set
            {
                // Monitor locks are reentrant, so Complete can call these setters while it already
                // holds SyncRoot.
                lock (SyncRoot)
                {
                    _isCompletedSynchronously = value;
                }
            }
        }

        /// <summary>
        ///     A boolean value that indicates whether the asynchronous operation has completed.
        /// </summary>
        public Boolean IsCompleted
        {
            get => _isCompleted;
            private set
            {
                lock (SyncRoot)
                {
                    _isCompleted = value;
                }
            }
        }

        /// <summary>
        ///     Exception object if there was one
        /// </summary>
        public Exception Exception
        {
            get => _exception;
            private set
            {
                lock (SyncRoot)
                {
                    _exception = value;
                }
            }
        }

        /// <summary>
        ///     Mark this AsyncResult as complete.
        /// </summary>
        /// <param name="completedSynchronously">True if the AsyncResult was completed synchronously</param>
        public virtual void Complete(Boolean completedSynchronously = false)
        {
            // Nothing guards a second call. Each call sets the handle again and starts another
            // callback thread.
            lock (SyncRoot)
            {
                IsCompleted = true;
                CompletedSynchronously = completedSynchronously;
            }

            SignalCompletion();
        }

        /// <summary>
        ///     Mark this AsyncResult as having encountered an exception
        /// </summary>
        /// <param name="e">The exception that occurred</param>
        /// <param name="completedSynchronously">True if the AsyncResult was completed synchronously</param>
        public virtual void HandleException(Exception e, Boolean completedSynchronously = false)
        {
            // Completion is signalled the same way as a success. Waiters must check Exception to
            // tell the two apart.
            lock (SyncRoot)
            {
                IsCompleted = true;
                CompletedSynchronously = completedSynchronously;
                Exception = e;
            }

            SignalCompletion();
        }

        /// <summary>
        ///     Virtual method to asynchronously call the callback
        /// </summary>
        protected virtual void SignalCompletion()
        {
            // The handle is set before the callback thread starts, so a callback that waits on
            // AsyncWaitHandle does not block. The callback always runs on a background thread,
            // even when completedSynchronously is true.
            _waitHandle.Set();

            ThreadUtility.StartBackgroundThread(() => { InvokeCallback(AsyncState); }, "AsyncResult.SignalCompletion");
        }

        private void InvokeCallback(Object state)
        {
            // With no callback, completion is observable only through the wait handle or
            // IsCompleted.
            _callback?.Invoke(this);
        }

        /// <summary>
        /// After disposal, completing again throws ObjectDisposedException when the disposed handle
        /// is set.
        /// </summary>
        protected override void OnDisposing()
        {
            base.OnDisposing();
            
            if (_waitHandle == null) return;

            lock (SyncRoot)
            {
                _waitHandle?.Dispose();
            }
        }
    }

    /// <summary>
    ///     An extension of the AsyncResult object which stores a type of object to be
    ///     passed along as the result of an async operation
    /// </summary>
    public class AsyncResult<T> : AsyncResult
    {
        private T _result;

        /// <summary>
        ///     Creates a new AsyncResult object
        /// </summary>
        /// <param name="callback">Callback to call when this object has completed</param>
        /// <param name="state">State passed in with the object</param>
        /// <param name="isCompleted">True to consider this object already completed</param>
        public AsyncResult(AsyncCallback callback = null, Object state = null, Boolean isCompleted = false) : base(callback, state, isCompleted)
        {
        }

        /// <summary>
        ///     Result of the async operation
        /// </summary>
        public T Result
        {
            get => _result;
            private set
            {
                lock (SyncRoot)
                {
                    _result = value;
                }
            }
        }

        /// <summary>
        ///     Mark this AsyncResult as complete.
        /// </summary>
        /// <param name="result">The result of the async operation</param>
        /// <param name="completedSynchronously">True if the AsyncResult was completed synchronously</param>
        public virtual void Complete(T result, Boolean completedSynchronously = false)
        {
            // Result is set before base.Complete signals completion, so waiters and the
            // callback read it; base.Complete signals once.
            lock (SyncRoot)
            {
                Result = result;
                // SignalCompletion therefore runs with SyncRoot held. The callback runs on its own
                // thread and can take SyncRoot once this returns.
                base.Complete(completedSynchronously);
            }
        }
    }
}
