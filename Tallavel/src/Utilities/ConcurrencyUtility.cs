#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Tallavel.Utilities.Api;

#endregion

namespace Tallavel.Utilities
{
	/// <summary>
	/// Coordinates a file across threads through one monitor object per path, and across processes
	/// through a lock file under BasePath. Byte 0 of the lock file is a counter, byte 1 is the PID
	/// length, and the PID bytes follow.
	/// </summary>
	public static class ConcurrencyUtility
	{
		#region Private Constants

		/// <summary>
		/// With the 500 ms sleep, 200 retries allow about 100 seconds of repeated access denials
		/// before the lock attempt throws.
		/// </summary>
		private const int NUMBER_OF_RETRIES = 200;
		private const int LOCKED = 1;
		public const int UNLOCKED = 0;

		#endregion

		#region Private Static Variables

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Every retry loop sleeps this long between attempts.
		/// </summary>
		public static readonly TimeSpan SleepDuration = TimeSpan.FromMilliseconds(500);
		private static Dictionary<string, object> _pathSyncLocks = new Dictionary<string, object>();
		private static readonly object _pathSyncLocksLock = new object();
		/// <summary>
		/// Line breaks matching Environment.NewLine are stripped, leaving a one-line message.
		/// </summary>
		private static readonly string _unauthorizedLockFail = ("Unable to obtain lock file access on '{0}' for operations on '{1}'.\r\nThis may mean that a different user or administator is holding this lock and that this process does not have permission to access it.\r\n" +
			"If no other process is currently performing an operation on this file it may mean that an earlier process crashed and left an inaccessible lock file,\r\nin this case removing the file '{0}' will allow the application to continue.").Replace(Environment.NewLine, "");

		#endregion

		#region Private Properties

		private static string _basePath;
		/// <summary>
		/// Built on first use without a lock; FileLockPath re-creates the directory before every
		/// lock operation.
		/// </summary>
		private static string BasePath
		{
			get
			{
				if (_basePath != null)
				{
					return _basePath;
				}

				_basePath = Path.Combine(IoUtility.GetCommonAppDataPath(true), "locks");
				IoUtility.DirectoryCreate(_basePath, false);
				_logger.Info(_basePath);
				return _basePath;
			}
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Afterwards the path dictionary is null, so any later lock call throws. It also deletes
		/// every lock file under BasePath.
		/// </summary>
		public static void Dispose()
		{
			lock (_pathSyncLocksLock)
			{
				_pathSyncLocks.Clear();
				_pathSyncLocks = null;
			}

			IoUtility.DirectoryDelete(BasePath, true);
		}


		private static void FilePathReleaseSyncLock(string fileFullName)
		{
			lock (_pathSyncLocksLock)
			{
				if (_pathSyncLocks.ContainsKey(fileFullName))
				{
					_pathSyncLocks.Remove(fileFullName);
				}
			}
		}

		public static object FilePathGetSyncLock(string fileFullName)
		{
			lock (_pathSyncLocksLock)
			{
				if (_pathSyncLocks.ContainsKey(fileFullName))
				{
					return _pathSyncLocks[fileFullName];
				}

				var result = new object();
				_pathSyncLocks.Add(fileFullName, result);
				return result;
			}
		}

		/// <summary>
		/// Rooted paths are normalized and every path is upper-cased, so different spellings of one
		/// file share a lock name of 40 lowercase hex characters.
		/// </summary>
		public static string FilePathGetLockName(string fileFullName)
		{
			using (var sha1 = SHA1.Create())
			{
				var input = Path.IsPathRooted(fileFullName) ? Path.GetFullPath(fileFullName) : fileFullName;
				return ToHex(sha1.ComputeHash(Encoding.UTF32.GetBytes(input.ToUpperInvariant())));
			}
		}

		/// <summary>
		/// Access and I/O errors count as existing, so a caller that cannot inspect the file waits
		/// rather than proceeds; a missing directory still propagates.
		/// </summary>
		public static bool CheckLockFileExists(string fileFullName)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Trace("fileFullName='{0}'; lockFileFullName={1}", fileFullName, lockFileFullName);

			try
			{
				lock (syncLock)
				{
					if (IoUtility.FileExists(lockFileFullName))
					{
						_logger.Trace("returned true");
						return true;
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
				throw;
			}
			catch (UnauthorizedAccessException)
			{
				return true;
			}
			catch (IOException)
			{
				return true;
			}

			_logger.Trace("returned false");
			return false;
		}

		/// <summary>
		/// Checks to see if a lock file exists
		/// </summary>
		/// <returns><c>0</c> if no lock file exists or the lock would expire
		/// <c>positive</c> number representing the number of locks if the lock file does exist
		/// <c>negative</c> on error</returns>
		public static int CheckLockFile(string fileFullName, bool useLockByte = false)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Trace("fileFullName='{0}'; lockFileFullName={1}", fileFullName, lockFileFullName);

			try
			{
				lock (syncLock)
				{
					if (IoUtility.FileExists(lockFileFullName))
					{
						// Without the lock byte, the file's existence alone means locked.
						if (!useLockByte)
						{
							return LOCKED;
						}

						var isOwner = default(bool);
						var currentValue = default(int);
						using (var fs = AcquireFileStream(lockFileFullName, out isOwner, out currentValue, syncLock, forOwnership: false, useLockByte: true, requireZeroCounter: false))
						{
							if (fs == null)
							{
								return LOCKED;
							}

							// A lock file recorded with this process's PID never blocks the
							// caller.
							if (isOwner)
							{
								_logger.Debug("owner is self");
								return UNLOCKED;
							}

							_logger.Trace("returned {0}", currentValue);
							return currentValue;
						}
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
				throw;
			}
			catch (UnauthorizedAccessException)
			{
				return LOCKED;
			}
			catch (IOException)
			{
				return LOCKED;
			}

			_logger.Trace("returned {0}", UNLOCKED);
			return UNLOCKED;
		}

		/// <summary>
		/// Releases the lock file
		/// </summary>
		public static bool ReleaseLockFile(string fileFullName)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Debug("fileFullName='{0}'; lockFileFullName={1}", fileFullName, lockFileFullName);

			lock (syncLock)
			{
				if (!IoUtility.FileDelete(lockFileFullName))
				{
					return false;
				}

				FilePathReleaseSyncLock(fileFullName);
				return true;
			}
		}

		/// <summary>
		/// Waits until the lock file no longer exists.
		/// </summary>
		/// <returns><c>0</c> if no lock file exists the lock would expire or </c>requireZeroCounter</c> is true and the lock file status is zero
		/// <c>positive</c> number representing the current lock status if the lock file does exist and </c>requireZeroCounter</c> is false or is true and the lock-byte becomes zero
		/// <c>negative</c> on error</returns>
		public static int WaitForFileLockRelease(string fileFullName, bool waitForFileExists = false, bool requireZeroCounter = true, TimeSpan timeout = default)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			// Each access denial uses up one retry; other I/O errors retry without limit until the
			// timeout.
			var accessRetries = NUMBER_OF_RETRIES;
			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Debug("fileFullName='{0}'; lockFileFullName={1}; waitForFileExists={2}; requireZeroCounter={3}; timeout={4}"
				, fileFullName, lockFileFullName, waitForFileExists, requireZeroCounter, timeout.ToString());

			var result = LOCKED;
			var foundExistingFile = false;
			var then = DateTime.Now;
			do
			{
				try
				{
					lock (syncLock)
					{
						// if the lock file does not exist
						// assume that no one holds the lock
						// unless we want to wait for something
						// to write the lock file first
						if (!IoUtility.FileExists(lockFileFullName))
						{
							// Once the file has been seen, its disappearance means the holder
							// released it.
							if (foundExistingFile)
							{
								_logger.Debug("returning {0} because file not found after existing", UNLOCKED);
								return UNLOCKED;
							}
							else if (!waitForFileExists)
							{
								_logger.Debug("returning {0} because no waitForFileExists", UNLOCKED);
								return UNLOCKED;
							}
						}
						else
						{
							foundExistingFile = true;
						}

						var isOwner = default(bool);
						// This is a read-only open that takes no ownership. If the recorded PID is
						// dead, AcquireFileStream deletes the file and returns null, and the next
						// pass returns UNLOCKED.
						using (var fs = AcquireFileStream(lockFileFullName, out isOwner, out result, syncLock, forOwnership: false, useLockByte: true, requireZeroCounter: false))
						{
							// the lock is no longer held
							if (fs != null)
							{
								if (isOwner)
								{
									_logger.Debug("owner is self");
									break;
								}
								else
								{
									_logger.Trace("found lock value {0}", result);
									// When requireZeroCounter is false, any readable counter value
									// ends the wait and is returned.
									if (!requireZeroCounter || result == 0)
									{
										break;
									}
								}
							}
						}
					}
				}
				catch (DirectoryNotFoundException)
				{
					throw;
				}
				catch (UnauthorizedAccessException)
				{
					if (accessRetries < 1)
					{
						throw new InvalidOperationException(string.Format(_unauthorizedLockFail, lockFileFullName, fileFullName));
					}
					accessRetries--;
				}
				catch (IOException)
				{
					// temporarily locked all good
				}

				Thread.Sleep(SleepDuration);
			} while (!TimeSpanUtility.IsTimeoutExpired(then, timeout, treatDefaultAsInfinite: true));

			_logger.Trace("returning {0}", result);
			return result;
		}

		/// <summary>
		/// Try to create a lock file, if one already exists do not
		/// </summary>
		/// <param name="fileFullName"> The full path of the file to lock or unlock</param>
		/// <param name="isOwner">True if this process created the lock-file, otherwise false</param>
		/// <param name="syncLock">Returns an object used to lock access to changes</param>
		/// <param name="currentValue">New value for the remaining lock attempts. 0 if and only if the lock is acquired, -1 on error</param>
		/// <param name="timeout">How long to continue to attempt to acquire a file lock</param>
		/// <param name="useLockByte">Use advisory file locking, does not work over networks, but otherwise is process friendly unliked exclusive mode</param>
		/// <returns>if acquired return the file-lock else null</returns>
		public static FileStream AcquireLockFileStream(string fileFullName, out bool isOwner, out object syncLock, out int currentValue, TimeSpan timeout = default, bool useLockByte = false, bool lockOnOwnership = true)
		{
			isOwner = false;
			currentValue = LOCKED;
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var accessRetries = NUMBER_OF_RETRIES;
			syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Trace("fileFullName='{0}'; lockFileFullName={1}; timeout={2}; useLockByte={3}; lockOnOwnership={4}", fileFullName, lockFileFullName, timeout.ToString(), useLockByte, lockOnOwnership);

			var result = default(FileStream);
			var then = DateTime.Now;
			do
			{
				try
				{
					lock (syncLock)
					{
						// With the lock byte, the stream is closed at once; the counter and PID
						// stay in the file, and the returned stream serves only as a success
						// signal.
						result = AcquireFileStream(lockFileFullName, out isOwner, out currentValue, syncLock, forOwnership: true, useLockByte: useLockByte, requireZeroCounter: useLockByte, lockOnOwnership: lockOnOwnership);
						if (result != null)
						{
							if (useLockByte)
							{
								result.Close();
							}

							break;
						}
					}
				}
				catch (DirectoryNotFoundException)
				{
					throw;
				}
				catch (UnauthorizedAccessException)
				{
					if (accessRetries < 1)
					{
						throw new InvalidOperationException(string.Format(_unauthorizedLockFail, lockFileFullName, fileFullName));
					}
					accessRetries--;
				}
				catch (IOException)
				{
					// something had a temporary lock, we will retry
				}

				Thread.Sleep(SleepDuration);
			} while (!TimeSpanUtility.IsTimeoutExpired(then, timeout, treatDefaultAsInfinite: false));

			return result;
		}

		public static async Task<T> ExecuteWithFileLockedAsync<T>(string fileFullName, Func<CancellationToken, Task<T>> action, CancellationToken token, TimeSpan timeout = default, bool useLockByte = false)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var unauthorizedAttemptsLeft = NUMBER_OF_RETRIES;
			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Trace("fileFullName='{0}'; lockFileFullName={1}; timeout={2}; useLockByte={3}", fileFullName, lockFileFullName, timeout.ToString(), useLockByte);

			var isOwner = default(bool);
			var then = DateTime.Now;
			do
			{
				var fs = default(FileStream);
				try
				{
					var currentValue = default(int);
					try
					{
						// AcquireFileStream enters syncLock itself, so no lock statement is needed
						// around this call.
						fs = AcquireFileStream(lockFileFullName, out isOwner, out currentValue, syncLock, forOwnership: true, useLockByte: useLockByte, requireZeroCounter: useLockByte);
					}
					catch (DirectoryNotFoundException)
					{
						throw;
					}
					catch (UnauthorizedAccessException)
					{
						token.ThrowIfCancellationRequested();
						if (unauthorizedAttemptsLeft < 1)
						{
							throw new InvalidOperationException(string.Format(_unauthorizedLockFail, lockFileFullName, fileFullName));
						}
						currentValue = unauthorizedAttemptsLeft--;
					}
					catch (IOException)
					{
						token.ThrowIfCancellationRequested();
					}

					// When the lock file already holds this process's PID but the counter is
					// non-zero, fs is null and isOwner is true, so the action still runs.
					if (fs != null || isOwner)
					{
						return await action(token);
					}
					await Task.Delay(SleepDuration);
				}
				finally
				{
					// The lock file is deleted whenever this pass obtained a stream, including
					// when the action throws or is cancelled.
					if (fs != null)
					{
						fs.Dispose();
						lock (syncLock)
						{
							IoUtility.FileDelete(lockFileFullName);
						}
					}
				}
				fs = null;
			} while (!TimeSpanUtility.IsTimeoutExpired(then, timeout, treatDefaultAsInfinite: false));
			// A timeout without acquiring the lock returns default(T) instead of throwing.
			return default;
		}

		public static void ExecuteWithFileLocked(string fileFullName, Action action, TimeSpan timeout = default, bool useLockByte = false)
		{
			if (string.IsNullOrEmpty(fileFullName))
			{
				throw new ArgumentNullException(nameof(fileFullName));
			}

			var accessRetries = NUMBER_OF_RETRIES;
			var syncLock = default(object);
			var lockFileFullName = FileLockPath(fileFullName, out syncLock);
			_logger.Trace("fileFullName='{0}'; lockFileFullName={1}; timeout={2}; useLockByte={3}", fileFullName, lockFileFullName, timeout.ToString(), useLockByte);

			var then = DateTime.Now;
			do
			{
				var fs = default(FileStream);
				try
				{
					var isOwner = default(bool);
					var currentValue = default(int);
					try
					{
						fs = AcquireFileStream(lockFileFullName, out isOwner, out currentValue, syncLock, forOwnership: true, useLockByte: useLockByte, requireZeroCounter: useLockByte);
					}
					catch (DirectoryNotFoundException)
					{
						throw;
					}
					catch (UnauthorizedAccessException)
					{
						if (accessRetries < 1)
						{
							throw new InvalidOperationException(string.Format(_unauthorizedLockFail, lockFileFullName, fileFullName));
						}
						accessRetries--;
						Thread.Sleep(SleepDuration);
						continue;
					}
					catch (IOException)
					{
						Thread.Sleep(SleepDuration);
						continue;
					}

					// In a do-while, continue jumps to the timeout check, so every retry still
					// respects the timeout.
					if (fs == null && !isOwner)
					{
						Thread.Sleep(SleepDuration);
						continue;
					}

					action();
				}
				finally
				{
					if (fs != null)
					{
						fs.Dispose();
						// ReleaseLockFile also drops this path's monitor object from the
						// dictionary.
						ReleaseLockFile(fileFullName);
					}
				}
				break;
			} while (!TimeSpanUtility.IsTimeoutExpired(then, timeout, treatDefaultAsInfinite: false));
		}

		/// <summary>
		/// All callers in this process share one monitor object per path string. Because the lock
		/// name is a hash, the original path cannot be recovered from the lock directory.
		/// </summary>
		private static string FileLockPath(string fileFullName, out object syncLock)
		{
			IoUtility.DirectoryCreate(BasePath, false);
			lock (_pathSyncLocksLock)
			{
				if (_pathSyncLocks.ContainsKey(fileFullName))
				{
					syncLock = _pathSyncLocks[fileFullName];
				}
				else
				{
					syncLock = new object();
					_pathSyncLocks.Add(fileFullName, syncLock);
				}
			}

			var lockName = FilePathGetLockName(fileFullName);
			return Path.Combine(BasePath, lockName);
		}

		private static string ToHex(byte[] bytes)
		{
			// Two characters per byte, high nibble first; for example, 0xAB becomes "ab".
			var charResult = new char[bytes.Length * 2];
			int b;
			var c = 0;
			for (var bx = 0; bx < bytes.Length; ++bx, ++c)
			{
				b = bytes[bx] >> 4;
				charResult[c] = ToHexChar(b);
				b = bytes[bx] & 0x0F;
				charResult[++c] = ToHexChar(b);
			}
			return new string(charResult);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static char ToHexChar(int input)
		{
			// Adding 0x30 maps 0–9 to '0'–'9', and adding 0x57 maps 10–15 to 'a'–'f', since 10 +
			// 0x57 = 0x61.
			return input > 9 ? (char)(input + 0x57) : (char)(input + 0x30);
		}

		/// <summary>
		/// Reference counts a file stream for use with a shared lock
		/// </summary>
		public static int FileStreamLock(FileStream fs)
		{
			if (fs == null)
			{
				return UNLOCKED;
			}

			// A read-write stream is updated in place. The counter is a single byte: the stored
			// value is floored at 0 and only its low 8 bits are kept, so 256 is stored as 0.
			if (fs.CanRead && fs.CanWrite)
			{
				var finalCount = FileStreamGetLockValue(fs) + 1;
				FileStreamSetLockValue(fs, finalCount);
				return finalCount;
			}

			var isOwner = default(bool);
			var currentValue = default(int);
			// The nested acquire has already incremented the counter on its own read-write stream,
			// so writing currentValue again leaves it unchanged. If another live process owns the
			// file, fslock is null and nothing is written.
			using (var fslock = AcquireFileStream(fs.Name, out isOwner, out currentValue, null, forOwnership: true, useLockByte: true, requireZeroCounter: false, lockOnOwnership: true))
			{
				var finalCount = currentValue;
				FileStreamSetLockValue(fslock, finalCount);
				return finalCount;
			}
		}

		/// <summary>
		/// Reference counts a file stream for use with a shared lock
		/// </summary>
		public static int FileStreamUnLock(FileStream fs)
		{
			if (fs == null)
			{
				return UNLOCKED;
			}

			if (fs.CanRead && fs.CanWrite)
			{
				var finalCount = FileStreamGetLockValue(fs) - 1;
				FileStreamSetLockValue(fs, finalCount);
				return finalCount;
			}

			var isOwner = default(bool);
			var currentValue = default(int);
			using (var fslock = AcquireFileStream(fs.Name, out isOwner, out currentValue, null, forOwnership: true, useLockByte: true, requireZeroCounter: false, lockOnOwnership: false))
			{
				var finalCount = currentValue;
				FileStreamSetLockValue(fslock, finalCount);
				return finalCount;
			}
		}

		/// <summary>
		/// A null or empty stream reads as 0, while a read error reads as LOCKED, so failures count
		/// as held.
		/// </summary>
		private static int FileStreamGetLockValue(FileStream fs)
		{
			if (fs == null)
			{
				return 0;
			}

			try
			{
				if (fs.Length == 0)
				{
					return UNLOCKED;
				}
				fs.Seek(0, SeekOrigin.Begin);
				// ReadByte returns -1 at end of stream, which is mapped to 0.
				var result = Math.Max(UNLOCKED, fs.ReadByte());
				fs.Seek(0, SeekOrigin.Begin);
				_logger.Trace("Found value {0} on {1}", result, fs.Name);
				return result;
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
			}

			return LOCKED;
		}

		private static void FileStreamSetLockValue(FileStream fs, int value)
		{
			if (fs == null)
			{
				return;
			}

			try
			{
				fs.Seek(0, SeekOrigin.Begin);
				value = Math.Max(UNLOCKED, value);
				fs.WriteByte((byte)value);
				fs.Seek(0, SeekOrigin.Begin);
				fs.Flush();
				_logger.Trace("Set value {0} on {1}", value, fs.Name);
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
			}
		}

		private static int FileStreamGetPid(FileStream fs)
		{
			if (fs == null)
			{
				return 0;
			}

			try
			{
				if (fs.Length == 0)
				{
					return 0;
				}

				var result = 0;
				// The PID length byte sits at offset 1, followed by that many PID bytes, which is
				// 4 for an Int32.
				fs.Seek(sizeof(byte), SeekOrigin.Begin);
				var resultLength = Math.Max(0, fs.ReadByte());
				if (resultLength > 0)
				{
					var bytes = new byte[resultLength];
					// A short read leaves the result at 0, which counts as no owner.
					if (resultLength == fs.Read(bytes, 0, resultLength))
					{
						result = BitConverter.ToInt32(bytes, 0);
					}
				}
				fs.Seek(0, SeekOrigin.Begin);
				_logger.Trace("Found PID value {0} on {1}", result, fs.Name);
				return result;
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
			}

			return 0;
		}

		private static int _processId;
		/// <summary>
		/// The PID is written after the counter byte and the file is never truncated, so only the
		/// first bytes change.
		/// </summary>
		private static void FileStreamSetPid(FileStream fs)
		{
			if (fs == null)
			{
				return;
			}

			try
			{
				if (_processId == 0)
				{
					using (var proc = Process.GetCurrentProcess())
					{
						_processId = proc.Id;
					}
				}

				_logger.Trace("Setting PID value {0} on {1}", _processId, fs.Name);
				var bytes = BitConverter.GetBytes(_processId);
				fs.Seek(sizeof(byte), SeekOrigin.Begin);
				fs.WriteByte((byte)bytes.Length);
				fs.Write(bytes, 0, bytes.Length);
				fs.Flush();
				fs.Seek(0, SeekOrigin.Begin);
			}
			catch (Exception ex)
			{
				TelemetryApi.Instance.SendException(ex);
				_logger.Error(ex);
			}
		}

		/// <summary>
		/// Returns true when the PID is this process or a process that has not exited. It returns
		/// false when there is no PID, the process has exited, or the lookup throws; GetProcessById
		/// throws for an unknown ID.
		/// </summary>
		private static bool FileStreamValidatePid(FileStream fs, out int pid, out bool isOwner)
		{
			isOwner = false;
			pid = FileStreamGetPid(fs);
			if (pid == 0)
			{
				return false;
			}

			try
			{
				if (_processId == 0)
				{
					using (var proc = Process.GetCurrentProcess())
					{
						_processId = proc.Id;
					}
				}

				if (pid == _processId)
				{
					isOwner = true;
					return true;
				}

				using (var proc = Process.GetProcessById(pid))
				{
					return !proc.HasExited;
				}
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				// 5 = Access Denied... we don't have privileges... means there is another process
				if (ex.NativeErrorCode == 5)
				{
					return true;
				}

				_logger.Error(ex);
			}
			catch (Exception)
			{
			}

			return false;
		}

		/// <summary>
		/// Try to acquire a fileStream for a file
		/// </summary>
		/// <param name="lockFileFullName">The full path of the file to lock or unlock</param>
		/// <param name="isOwner">True if this process created the lock-file, otherwise false</param>
		/// <param name="currentValue">The current lock counter value, zero means free.  Or the new value after a lock attempt succeeds/fails... if the lock succeeds it will be set to zero otherwise it represents the remaining lock count</param>
		/// <param name="syncLock">An object used to lock access to changes, or null</param>
		/// <param name="forOwnership">True if the app should acquire a lock with the intent to write to the file, otherwise just try to acquire a file stream (probably with read-only access)</param>
		/// <param name="useLockByte">On forOwnership this will hold an advisory lock on a file rather than an exclusive lock, otherwise this is ignored</param>
		/// <param name="requireZeroCounter">This requires that the fileStream is only returned if the internal lock byte is zero AND the lock can be acquired</param>
		private static FileStream AcquireFileStream(string lockFileFullName, out bool isOwner, out int currentValue, object syncLock, bool forOwnership = true, bool useLockByte = false, bool requireZeroCounter = true, bool lockOnOwnership = true)
		{
			// Monitor is re-entrant, so callers already inside lock (syncLock) can pass the same
			// object here.
			isOwner = false;
			if (syncLock != null)
			{
				Monitor.Enter(syncLock);
			}
			try
			{
				_logger.Trace("lockFileFullName='{0}'; forOwnership={1}; useLockByte={2}; requireZeroCounter={3}",
					lockFileFullName, forOwnership, useLockByte, requireZeroCounter);

				var fileExists = IoUtility.FileExists(lockFileFullName);
				if (!fileExists && forOwnership)
				{
					// Only ownership attempts create the file. A read-only open of a missing file
					// throws FileNotFoundException, an IOException that callers treat as a retry.
					File.WriteAllBytes(lockFileFullName, new byte[0]);
					IoUtility.FileSetAccessControl(lockFileFullName, null, FileSystemRights.FullControl);
				}

				// An existing file counts as LOCKED until its counter is read.
				currentValue = fileExists ? LOCKED : UNLOCKED;
				var access = forOwnership ? FileAccess.ReadWrite : FileAccess.Read;
				// An owner using the lock byte shares Read so other processes can read the
				// counter; without the lock byte no sharing is allowed. Read-only opens share
				// ReadWrite so they never block the owner.
				var share = forOwnership ? (useLockByte ? FileShare.Read : FileShare.None) : FileShare.ReadWrite;
				var fs = new FileStream(lockFileFullName, FileMode.Open, access, share, 32);
				if (fileExists)
				{
					// validate the pid has not exited
					if (!FileStreamValidatePid(fs, out var pid, out isOwner))
					{
						_logger.Debug("lock file has invalid process id {0}: forOwnership={1}; isOwner={2}", pid, forOwnership, isOwner);
						// overwrite the client lock reference count
						// reset the value and close the file to let it be deleted
						if (!forOwnership)
						{
							currentValue = UNLOCKED;
							fs.Dispose();
							IoUtility.FileDelete(lockFileFullName);
							return null;
						}
						// we can't just close and delete the file as another client
						// could have already deleted/overwritten it
						// so keep the handle and just correct the PID
						else if (!isOwner)
						{
							currentValue = UNLOCKED;
							// FileStreamGetPid leaves the position at 0, so this overwrites the
							// counter byte.
							fs.WriteByte((byte)currentValue);
						}
					}
					else if (forOwnership && !isOwner)
					{
						_logger.Debug("lock file is already owned");
						fs.Dispose();
						return null;
					}
				}

				// check if the lock count is zero
				if (useLockByte)
				{
					currentValue = FileStreamGetLockValue(fs);
					if (requireZeroCounter && currentValue > UNLOCKED)
					{
						_logger.Debug("failing due to non-zero lock byte counter {0}", currentValue);
						fs.Dispose();
						fs = null;
					}
				}

				// if we are not waiting to acquire a lock on ownership
				// or we did not retrieve a lock file stream
				// just return the result
				if (fs == null || !forOwnership)
				{
					return fs;
				}

				if (useLockByte)
				{
					// The stream here is read-write, so the counter is adjusted in place.
					currentValue = lockOnOwnership ? FileStreamLock(fs) : FileStreamUnLock(fs);
				}

				// write ownership/sanity check
				FileStreamSetPid(fs);

				// exclusive file lock if we have a right to
				// and do not wish to use the advisory lock byte
				if (lockOnOwnership && !useLockByte)
				{
					// Locks only the bytes present now, including the PID just written.
					fs.Lock(0, fs.Length);
				}

				// Here isOwner means this call took ownership, not only that the PID matched.
				isOwner = true;
				return fs;
			}
			finally
			{
				if (syncLock != null)
				{
					Monitor.Exit(syncLock);
				}
			}
		}

		/// <summary>
		/// Waits until all WaitHandles in the input are signalled, works with STAThreads, this can end up being more durable in the unlikely event of thread aborts
		/// </summary>
		public static bool SafeWaitAll(WaitHandle[] handles)
		{
			return SafeWaitAll(handles, TimeSpanUtility.TimeoutInfinite, false);
		}

		/// <summary>
		/// Waits until all WaitHandles in the input are signalled, works with STAThreads, this can end up being more durable in the unlikely event of thread aborts
		/// </summary>
		public static bool SafeWaitAll(WaitHandle[] handles, TimeSpan timeout = default)
		{
			// Passes treatDefaultAsInfinite: true, unlike the int and parameterless overloads.
			return SafeWaitAll(handles, timeout, true);
		}

		/// <summary>
		/// Waits until all WaitHandles in the input are signalled, works with STAThreads, this can end up being more durable in the unlikely event of thread aborts
		/// </summary>
		public static bool SafeWaitAll(WaitHandle[] handles, int timeoutMilliseconds = Timeout.Infinite)
		{
			return SafeWaitAll(handles, TimeSpanUtility.TimeoutTimeSpanFromTimeout(timeoutMilliseconds, TimeSpanIntervals.Milliseconds, false), false);
		}

		/// <summary>
		/// Waits until all WaitHandles in the input are signalled, works with STAThreads, this can end up being more durable in the unlikely event of thread aborts
		/// </summary>
		public static bool SafeWaitAll(WaitHandle[] handles, TimeSpan timeout, bool treatDefaultAsInfinite)
		{
			if (handles == null || handles.Length == 0)
			{
				return true;
			}

			// WaitHandle.WaitAll on several handles is not supported on an STA thread, so STA
			// threads wait on each handle in turn.
			if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			{
				return WaitHandle.WaitAll(handles, TimeSpanUtility.TimeoutFromTimespan(timeout, TimeSpanIntervals.Milliseconds, false), false);
			}

			var isBlocking = default(bool);
			var thenDt = DateTime.Now;
			var localTimeout = timeout;
			// Loops until a full pass finds no handle blocking, because an earlier handle may have
			// been reset while later ones were awaited.
			do
			{
				isBlocking = false;
				foreach (var h in handles)
				{
					if (IsWaitHandleBlocking(h))
					{
						if (!h.WaitOne(localTimeout, false))
						{
							return false;
						}
						isBlocking = true;
					}

					if (TimeSpanUtility.IsTimeoutExpired(thenDt, timeout, treatDefaultAsInfinite))
					{
						return false;
					}

					// Each WaitOne gets only what remains of the overall timeout.
					localTimeout = TimeSpanUtility.GetTimeoutRemaining(thenDt, timeout, treatDefaultAsInfinite);
				}
			} while (isBlocking);

			return true;
		}

		public static bool IsWaitHandleBlocking(WaitHandle handle)
		{
			// This zero-wait probe consumes the signal of an auto-reset event.
			return !handle.WaitOne(TimeSpanUtility.TimeoutDoNotWait, false);
		}

		public static bool IsAnyHandleBlocking(WaitHandle[] handles)
		{
			// An empty or null array counts as not blocking.
			return !SafeWaitAll(handles, TimeSpanUtility.TimeoutDoNotWait);
		}

		#endregion
	}
}
