/*
 * Caps concurrent work with a fixed pool of Mutex objects used as tokens. The constructor creates
 * numConcurrentTasks of them and places each one both in a permanent membership list and in a
 * BlockingCollection of available tokens. A caller takes a token with Checkout before starting
 * work and hands the same object back with Checkin when done, so no more than the pool size can be
 * out at once. Count reports how many tokens are free right now. The mutexes serve only as
 * identity objects here; nothing in this class waits on or releases them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tallavel.Exceptions;

namespace Tallavel.Utilities
{
    public class ConcurrentTaskLimiter
    {
        #region Fields

        private readonly int _sizeLimit;

        private Mutex _taskMutex;

        /// <summary>
        /// Every token this pool created. Checkin uses it to reject objects that did not come from
        /// this pool.
        /// </summary>
        private readonly IList<Mutex> _originalTokens;
        private readonly BlockingCollection<Mutex> _blockingTokens;

        #endregion

        #region Constructor

        public ConcurrentTaskLimiter(int numConcurrentTasks)
        {
            _sizeLimit = numConcurrentTasks;

            _taskMutex = new Mutex();

            Queue<Mutex> tokens = new Queue<Mutex>();
            _originalTokens = new List<Mutex>();
            _blockingTokens = new BlockingCollection<Mutex>();
            for(int i = 0; i < numConcurrentTasks; i++)
            {
                Mutex token = new Mutex();
                tokens.Enqueue(token);
                _originalTokens.Add(token);
                _blockingTokens.Add(token);
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Tokens currently free, not tokens checked out.
        /// </summary>
        public int Count
        {
            get { return _blockingTokens.Count; }
        }

        public Mutex Checkout()
        {
            return Checkout(TimeSpanUtility.TimeoutDoNotWait);
        }

        public Mutex Checkout(int timeoutMilliseconds = 0)
        {
            return Checkout(TimeSpanUtility.TimeoutTimeSpanFromTimeout(timeoutMilliseconds, TimeSpanIntervals.Milliseconds));
        }

        /// <summary>
        /// A zero (default) timeout blocks in Take until a token is returned. Any other value waits
        /// up to that long in TryTake and throws TimeoutException if no token frees up.
        /// </summary>
        public Mutex Checkout(TimeSpan timeout = default(TimeSpan))
        {
            Mutex token;

            if(timeout != default(TimeSpan))
            {
                if(!_blockingTokens.TryTake(out token, timeout))
                {
                    throw new TimeoutException("ConcurrentTaskLimiter timed out while waiting for a token");
                }
            }
            else
            {
                token = _blockingTokens.Take();
            }

            return token;
        }

        public void Checkin(Mutex mutex)
        {
            if(!_originalTokens.Contains(mutex))
            {
                throw new InvalidTokenException("Cannot push a new token onto the token list");
            }

            // The pool can never hold more than the limit: with a limit of 3 and 3 tokens free,
            // returning another throws. The inner check stops the same token from being queued
            // twice.
            if(_blockingTokens.Count < _sizeLimit)
            {
                if(!_blockingTokens.Contains(mutex))
                {
                    _blockingTokens.Add(mutex);
                }
                else
                {
                    throw new InvalidOperationException("Token has already been enqueued");
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot enqueue more tasks than the limit allows for");
            }
        }

        #endregion
    }
}
