using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavel.Utilities {

   public static class TplUtility {

      /// <summary>
      /// Gets a cancel token based on various parameters.
      /// </summary>
      /// <param name="timeout">Time to allow the operation to complete.</param>
      /// <returns>The token triggered by the timeout.</returns>
      public static CancellationToken GetTimeoutToken(TimeSpan? timeout, ref CancellationTokenSource cancelSource) {
         var cancelToken = CancellationToken.None;
         // A missing or non-positive timeout yields a token that never cancels and leaves
         // cancelSource untouched.
         if (timeout == null || timeout <= TimeSpan.Zero) {
            return cancelToken;
         }
         // An existing source is reused as is, and its own timeout is left unchanged; a new one is
         // handed back through the ref argument, and the caller owns disposing it.
         if (cancelSource == null) {
            cancelSource = new CancellationTokenSource(timeout.Value);
         }
         cancelToken = cancelSource.Token;
         return cancelToken;
      }

      /// <summary>
      /// Gets the parallel options for a given cancellation token.
      /// </summary>
      /// <param name="cancelToken">The cancellation token that users can use to abort long I/O operations.</param>
      public static ParallelOptions GetParallelOptions(CancellationToken? cancelToken) {
         // Null is returned when no token is given, which ForEachAsync treats as default options.
         ParallelOptions parallelOptions = null;
         if (cancelToken.HasValue) {
            parallelOptions = new ParallelOptions {
               CancellationToken = cancelToken.Value,
            };
         }
         return parallelOptions;
      }

      /// <summary>
      /// Waits on a cancellation token for a given amount of time (or forever) and invokes callback on cancellation.
      /// </summary>
      public static void WaitOnCancelTokenAsync(CancellationToken cancelToken, Action cancelCallback, WaitHandle cancelWaitHandle = null, TimeSpan? timeout = null, bool exitContext = false) {
         ThreadUtility.StartBackgroundThread(() => WaitOnCancelToken(cancelToken, cancelCallback, cancelWaitHandle, timeout, exitContext), null);
      }

      /// <summary>
      /// Waits on a cancellation token for a given amount of time (or forever) and invokes
      /// callback on cancellation.
      /// </summary>
      public static void WaitOnCancelToken(CancellationToken cancelToken, Action cancelCallback, WaitHandle cancelWaitHandle = null, TimeSpan? timeout = null, bool exitContext = false) {
         if (!cancelToken.IsCancellationRequested) {
            if (cancelWaitHandle != null) {
               if (timeout != null) {
                  // Returns as soon as either the token or the extra handle is signalled.
                  WaitHandle.WaitAny(new[] { cancelToken.WaitHandle, cancelWaitHandle }, timeout.Value, exitContext);
               } else {
                  WaitHandle.WaitAny(new[] { cancelToken.WaitHandle, cancelWaitHandle }, Timeout.Infinite, exitContext);
               }
            } else {
               if (timeout != null) {
                  cancelToken.WaitHandle.WaitOne(timeout.Value, exitContext);
               } else {
                  cancelToken.WaitHandle.WaitOne();
               }
            }
         }
         // Reached also when the second handle fired or the timeout elapsed, so the callback runs
         // only if the token itself was cancelled.
         if (cancelToken.IsCancellationRequested) {
            cancelCallback();
         }
      }

      /// <summary>
      /// Processes items in parallel with a supplied body asynchronously.  Create and use instead of Parallel.ForEach if
      /// you need an async op in the parallel payload. 
      /// </summary>
      /// <remarks>
      /// See https://msdn.microsoft.com/en-us/library/dd997393.aspx for info on the use of partitions.
      /// </remarks>
      public static Task ForEachAsync<T>(this IEnumerable<T> source, ParallelOptions options, Func<T, Task> body) {
         int maxDegreeOfParallelism = -1;
         CancellationToken token = CancellationToken.None;
         if (options != null) {
            maxDegreeOfParallelism = options.MaxDegreeOfParallelism;
            token = options.CancellationToken;
         }
         // ParallelOptions defaults MaxDegreeOfParallelism to -1 (unbounded), so a null or default
         // options object means one partition per processor.
         if (maxDegreeOfParallelism == -1) {
            maxDegreeOfParallelism = Environment.ProcessorCount;
         }
         // Each partition is drained sequentially by one task, so at most maxDegreeOfParallelism
         // bodies are in flight; an exception from any body faults the WhenAll task.
         return Task.WhenAll(
            from partition in Partitioner.Create(source).GetPartitions(maxDegreeOfParallelism)
            select Task.Run(async delegate {
               using (partition) {
                  // Cancellation is checked only between items; a body already awaiting runs to
                  // completion, and the returned task still completes normally rather than as
                  // cancelled.
                  while (!token.IsCancellationRequested && partition.MoveNext()) {
                     await body(partition.Current);
                  }
               }
            }));
      }

   }

}
