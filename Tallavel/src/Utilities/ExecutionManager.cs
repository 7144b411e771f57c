/*
 * Provides one shared set of shutdown flags that a thread can block on until another thread
 * signals. Signal, SignalUpdate and SignalDeleteApp set their flags and wake every waiter under
 * the same lock that WaitForSignal holds while it checks, so a signal sent before the wait begins
 * is seen through Signalled and the wait is skipped. Reset clears the flags for the next cycle.
 */
using System;
using System.Threading;

namespace Tallavel.Utilities
{
  public class ExecutionManager
  {
    public bool Signalled { get; private set; }
    public bool UpdateSignalled { get; set; }
    public bool DeleteAppSignalled { get; set; }
    public bool RestartRequested { get; private set; }

    private static ExecutionManager _instance;
    public static ExecutionManager Instance
    {
      get { return _instance ?? (_instance = new ExecutionManager()); }
    }
    private Mutex ExecutionMutex { get; set; }

    private ExecutionManager()
    {
      ExecutionMutex = new Mutex();
    }

    public void Reset()
    {
      lock (ExecutionMutex)
      {
        RestartRequested = false;
        Signalled = false;
        UpdateSignalled = false;
        DeleteAppSignalled = false;
      }
        
    }

    public void RequestRestart()
    {
      RestartRequested = true;
    }

    public void Signal()
    {
      lock (ExecutionMutex)
      {
        Signalled = true;
        Monitor.PulseAll(ExecutionMutex);
      }
    }

    public void SignalUpdate()
    {
      lock (ExecutionMutex)
      {
        Signalled = UpdateSignalled = true;
        Monitor.PulseAll(ExecutionMutex);
      }
    }

    public void SignalDeleteApp()
    {
      lock (ExecutionMutex)
      {
        Signalled = DeleteAppSignalled = true;
        Monitor.PulseAll(ExecutionMutex);
      }
    }

    public void WaitForSignal()
    {
      WaitForSignal(null);
    }

    public void WaitForSignal(Action callback)
    {
      WaitForSignal(null, callback);
    }

    /// <summary>
    /// preAction runs while the lock is held and before the Signalled check, so no signal can
    /// arrive between the two; callback runs only after the lock is released.
    /// </summary>
    public void WaitForSignal(Action preAction, Action callback)
    {
      lock (ExecutionMutex)
      {
        if (preAction != null)
        {
          preAction();
        }
        if (!Signalled)
        {
          Monitor.Wait(ExecutionMutex);
        }
      }
      if (callback != null)
      {
        callback();
      }
    }


  }
}
