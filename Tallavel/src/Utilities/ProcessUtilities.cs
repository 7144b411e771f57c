using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Tallavel.Utilities
{
  public static class ProcessUtilities
  {
    public const int DEFAULT_TIMEOUT_MILLISECONDS = 60000;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT_MILLISECONDS);

    public static string RunProcess(string exe, string args)
    {
      return RunProcess(exe, args, DefaultTimeout);
    }

    public static string RunProcess(string exe, string args, TimeSpan wait = new TimeSpan())
    {
      return RunProcess(exe, args, wait.TimeoutFromTimespan());
    }
    private static string RunProcess(string exe, string args, int waitTimeMilliseconds = DEFAULT_TIMEOUT_MILLISECONDS)
    {
      var result = new StringBuilder();

      var startInfo = new ProcessStartInfo(exe, args)
      {
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardOutput = true
      };

      var process = new Process { StartInfo = startInfo };

      process.Start();
      // Output is read while the child runs, so a full pipe cannot stall it until the timeout.
      var output = process.StandardOutput.ReadToEndAsync();
      // On timeout the result is "", and Close only releases the handle, so the child keeps
      // running.
      if (process.WaitForExit(waitTimeMilliseconds))
      {
        result.Append(output.Result);
      }
      process.Close();

      return result.ToString();
    }
    /// <summary>
    /// Starts a process and, when a wait time is given, waits for it on a background thread.
    /// </summary>
    /// <param name="exe"></param>
    /// <param name="args"></param>
    /// <param name="callback"></param>
    /// <param name="admin"></param>
    /// <param name="waitTime"></param>
    /// <returns></returns>
    public static Process RunProcessAsync(string exe, string args, Action<string> callback = null, bool admin = false, int waitTime = DEFAULT_TIMEOUT_MILLISECONDS)
    {
      var startInfo = new ProcessStartInfo(exe, args) { CreateNoWindow = true };
      if (admin)
      {
        // Elevation with "runas" requires shell execute, which cannot redirect output.
        startInfo.UseShellExecute = true;
        startInfo.Verb = "runas";
      }
      else
      {
        startInfo.UseShellExecute = false;
      }
      var process = Process.Start(startInfo);
      // With waitTime <= 0, no wait thread starts and the callback is never invoked.
      if (waitTime > 0)
      {
        // This is a foreground thread, so it keeps the agent process alive until the wait ends.
        var waitingThread = new Thread((param) =>
        {
          WaitForProcess(process, callback , waitTime);
        });
        waitingThread.Start();
      }
      
      return process;
    }

    /// <summary>
    /// Waits for the process to exit, kills it when the wait time runs out, and passes its output to the callback.
    /// </summary>
    /// <param name="process"></param>
    /// <param name="callback"></param>
    /// <param name="waitTime"></param>
    private static void WaitForProcess(Process process, Action<string> callback, int waitTime = DEFAULT_TIMEOUT_MILLISECONDS)
    {
      if (waitTime <= 0)
      {
        // A non-positive waitTime waits with no limit.
        process.WaitForExit();
      }
      else
      {
        process.WaitForExit(waitTime);
      }
      if (callback == null)
      {
        callback = (msg) => { };
      }
      if (process.HasExited)
      {
        // RunProcessAsync never sets RedirectStandardOutput, so output is null for processes it
        // starts.
        string output = process.StartInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : null;
        process.Close();
        callback(output);
      }
      else
      {
        // A process still running at timeout is killed, and the callback gets null.
        process.Kill();
        process.Close();
        callback(null);
      }
    }
  }
}
