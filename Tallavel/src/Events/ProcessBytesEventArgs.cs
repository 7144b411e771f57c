/*
 * Holds event data, chiefly progress reports for work measured in bytes. ProcessBytesEventArgs
 * keeps processed, residual and total byte counts and derives a percentage and a completion test
 * from them. FileProgressEventArgs maps file size and stream start onto the total and residual
 * counts, and FileProgressCompleteEventArgs adds a cancel flag and an exception. Copying runs
 * through the virtual CopyFrom chain, where each level copies its own members after its base's,
 * and Clone runs that chain on a fresh instance of the runtime type. The other classes carry a
 * value, an exception, or a cancel or handled flag, and OperationCompleteEventArgs combines these
 * into a success result.
 */
using System;

namespace Tallavel.Events
{
	/// <summary>
	/// Progress snapshot for a byte-processing operation. The counts are plain settable values with
	/// no checks between them; the only rule is that the total is never stored below zero.
	/// </summary>
	public class ProcessBytesEventArgs : EventArgs, ICloneable
	{
		private Int64 _byteCountTotal;
		private int _progress;
		private Int64 _processSpeedBytesPerSecond;
		private TimeSpan? _processEstimatedTotalTime;
		private TimeSpan? _processEstimatedTimeRemaining;
		/// <summary>
		/// Starts true, so an estimate is reported as soon as a positive total is known, unless a
		/// caller turns it off.
		/// </summary>
		private bool _hasEstimate = true;


		public ProcessBytesEventArgs() { }

		/// <summary>
		/// CopyFrom is virtual and dispatches to the most derived override even from this base
		/// constructor. A derived copy constructor that chains here therefore gets its own members
		/// copied before its body runs.
		/// </summary>
		public ProcessBytesEventArgs( ProcessBytesEventArgs clone )
		{
			CopyFrom( clone );
		}


		/// <summary>
		/// Bytes counted as done before this run's processing; FileProgressEventArgs stores its
		/// FileStreamStart here. It is added to ByteCountProcessed in
		/// ByteCountProcessedWithResidual, but it does not count for HasByteCountProcessed.
		/// </summary>
		public Int64 ByteCountResidual { get; set; }

		public bool HasByteCountResidual
		{
			get
			{
				return ( ByteCountResidual > 0 );
			}
		}

		public Int64 ByteCountProcessed { get; set; }

		public bool HasByteCountProcessed
		{
			get
			{
				return ( ByteCountProcessed > 0 );
			}
		}

		/// <summary>
		/// Negative input is clamped to 0. For example, -5 stores 0, which HasByteCountTotal then
		/// reads as no known total.
		/// </summary>
		public Int64 ByteCountTotal
		{
			get
			{
				return _byteCountTotal;
			}
			set
			{
				_byteCountTotal = Math.Max( 0, value );
			}
		}

		public bool HasByteCountTotal
		{
			get
			{
				return ( ByteCountTotal > 0 );
			}
		}

		/// <summary>
		/// True only when estimating is enabled and a total above zero is known. Setting it to true
		/// has no effect while the total is 0.
		/// </summary>
		public bool HasEstimate
		{
			get
			{
				return ( _hasEstimate && HasByteCountTotal );
			}
			set
			{
				_hasEstimate = value;
			}
		}

		public long ByteCountProcessedWithResidual
		{
			get
			{
				return ByteCountProcessed + ByteCountResidual;
			}
		}

		public DateTime? ProcessStartDateTime { get; set; }

		/// <summary>
		/// A value set explicitly is returned as is, unless it is 0. In that case the percentage is
		/// computed from processed plus residual bytes over the total.
		/// </summary>
		public int Progress
		{
			get
			{
				// If only residual bytes are known and the processed count is 0, this branch is
				// skipped and 0 is returned, however large the residual is.
				if ( _progress == 0 && HasByteCountTotal && HasByteCountProcessed )
				{
					// Decimal division keeps the fraction, which Floor then truncates. For
					// example, processed 300, residual 200 and total 2000 give 500/2000 = 0.25,
					// times 100 = 25. Nothing caps the result, so 2500 of 2000 gives 125.
					return Math.Max( (int)Math.Floor( ( ByteCountProcessedWithResidual / (decimal)ByteCountTotal ) * 100 ), 0 );
				}

				return _progress;
			}
			set
			{
				_progress = value;
			}
		}

		/// <summary>
		/// Reads the stored _progress, not the computed Progress, so only an explicit 100 counts on
		/// that side. Otherwise a positive total must be reached by processed plus residual: total
		/// 1000 with 600 processed and 400 residual is complete. With no total, only an explicit
		/// 100 completes.
		/// </summary>
		public bool IsComplete
		{
			get
			{
				return ( this._progress == 100 || ( HasByteCountTotal && !( ByteCountTotal > ByteCountProcessedWithResidual ) ) );
			}
		}

		/// <summary>
		/// Each override calls this first and then copies its own members, so the base-then-derived
		/// order must be kept. Private fields are read straight from the source, so a stored 0
		/// progress stays 0 and is recomputed from the copied counts.
		/// </summary>
		protected virtual void CopyFrom( ProcessBytesEventArgs clone )
		{
			ByteCountResidual = clone.ByteCountResidual;
			ByteCountProcessed = clone.ByteCountProcessed;
			ByteCountTotal = clone.ByteCountTotal;
			ProcessStartDateTime = clone.ProcessStartDateTime;
			this._progress = clone._progress;
			this._processSpeedBytesPerSecond = clone._processSpeedBytesPerSecond;
			this._processEstimatedTotalTime = clone._processEstimatedTotalTime;
			this._processEstimatedTimeRemaining = clone._processEstimatedTimeRemaining;
		}

		#region ICloneable Members

		/// <summary>
		/// Activator.CreateInstance with nonPublic true builds the runtime type through its
		/// parameterless constructor, even a non-public one. The virtual CopyFrom then fills in the
		/// members of every level. A subclass without a parameterless constructor makes this throw.
		/// </summary>
		public object Clone()
		{
			ProcessBytesEventArgs clone = (ProcessBytesEventArgs)Activator.CreateInstance( this.GetType(), true );
			clone.CopyFrom( this );

			return clone;
		}

		#endregion ICloneable Members
	}

	/// <summary>
	/// FileSize and FileStreamStart are views of ByteCountTotal and ByteCountResidual, so the
	/// clamping, Progress and IsComplete rules apply to them directly.
	/// </summary>
	public class FileProgressEventArgs : ProcessBytesEventArgs
	{
		public FileProgressEventArgs()
		{
		}

		public FileProgressEventArgs( ProcessBytesEventArgs clone )
			: base( clone ) { }

		/// <summary>
		/// Not stored itself. The getter joins the two parts with Path.Combine, which throws if
		/// either part is null. The setter splits a path into its last segment and its directory,
		/// and null or empty clears both parts. A bare name gives an empty directory, so the getter
		/// then returns just the name.
		/// </summary>
		public string FileFullName
		{
			get
			{
				return System.IO.Path.Combine( FileDirectory, FileName );
			}
			set
			{
				if ( !string.IsNullOrEmpty( value ) )
				{
					FileName = System.IO.Path.GetFileName( value );
					FileDirectory = System.IO.Path.GetDirectoryName( value );
				}
				else
				{
					FileDirectory = null;
					FileName = null;
				}
			}
		}

		public string FileName { get; set; }

		public string FileDirectory { get; set; }

		public Int64 FileSize
		{
			get
			{
				return ByteCountTotal;
			}
			set
			{
				ByteCountTotal = value;
			}
		}

		public Int64 FileStreamStart
		{
			get
			{
				return ByteCountResidual;
			}
			set
			{
				ByteCountResidual = value;
			}
		}

		/// <summary>
		/// True when FileStreamStart is above zero; 0 counts as a full download.
		/// </summary>
		public bool IsPartialDownload
		{
			get
			{
				return HasByteCountResidual;
			}
		}

		/// <summary>
		/// When the source is only a ProcessBytesEventArgs, the counts are copied and the name
		/// fields keep their current values, which are null in a new instance.
		/// </summary>
		protected override void CopyFrom( ProcessBytesEventArgs clone )
		{
			base.CopyFrom( clone );

			if ( !( clone is FileProgressEventArgs ) )
				return;

			FileProgressEventArgs fpea = (FileProgressEventArgs)clone;
			FileName = fpea.FileName;
			FileDirectory = fpea.FileDirectory;
		}
	}

	public class FileProgressCompleteEventArgs : FileProgressEventArgs
	{
		public FileProgressCompleteEventArgs()
		{
		}

		public FileProgressCompleteEventArgs( ProcessBytesEventArgs clone )
			: base( clone ) { }


		public bool Cancelled { get; set; }

		public Exception Exception { get; set; }

		/// <summary>
		/// Either a cancel or an exception alone makes this false.
		/// </summary>
		public bool IsSuccessful
		{
			get
			{
				return ( !Cancelled && Exception == null );
			}
		}

		/// <summary>
		/// Same pattern as the file level: base members first, then Cancelled and Exception, copied
		/// only when the source is itself a completion event.
		/// </summary>
		protected override void CopyFrom( ProcessBytesEventArgs clone )
		{
			base.CopyFrom( clone );

			if ( !( clone is FileProgressCompleteEventArgs ) )
				return;

			FileProgressCompleteEventArgs fpea = (FileProgressCompleteEventArgs)clone;
			Cancelled = fpea.Cancelled;
			Exception = fpea.Exception;
		}
	}

	public class ExceptionEventArgs : EventArgs
	{
		public ExceptionEventArgs() { }

		public ExceptionEventArgs( Exception ex )
		{
			Exception = ex;
		}

		public Exception Exception { get; set; }

		public bool HasException
		{
			get
			{
				return ( Exception != null );
			}
		}
	}

	public class CancelEventArgs : EventArgs
	{
		public CancelEventArgs() { }

		public CancelEventArgs( bool cancel )
		{
			Cancel = cancel;
		}

		public Boolean Cancel { get; set; }
	}

	public class HandledEventArgs : EventArgs
	{
		public HandledEventArgs() { }

		public HandledEventArgs( bool isHandled )
		{
			IsHandled = isHandled;
		}

		public Boolean IsHandled { get; set; }
	}

	public class ExceptionCancelEventArgs : ExceptionEventArgs
	{
		public ExceptionCancelEventArgs() { }

		public ExceptionCancelEventArgs( bool cancel )
		{
			Cancel = cancel;
		}

		public ExceptionCancelEventArgs( Exception ex ) : base( ex ) { }

		public ExceptionCancelEventArgs( Exception ex, bool cancel ) : base( ex )
		{
			Cancel = cancel;
		}

		public Boolean Cancel { get; set; }
	}

	/// <summary>
	/// Carries one value of any type. The subclasses below add an exception, a cancel or handled
	/// flag, or a second SupportValue on top of it.
	/// </summary>
	public class GenericEventArgs<T> : EventArgs
	{
		public GenericEventArgs() { }

		public GenericEventArgs( T value )
		{
			Value = value;
		}

		public T Value { get; set; }
	}

	public class GenericEventArgs<T, TU> : GenericEventArgs<T>
	{
		public GenericEventArgs() { }

		public GenericEventArgs( T value ) : base( value ) { }

		/// <summary>
		/// Sets only SupportValue, leaving Value at default(T). When T and TU are the same type,
		/// the one-argument constructors cannot be told apart at a call site.
		/// </summary>
		public GenericEventArgs( TU supportValue )
		{
			SupportValue = supportValue;
		}

		public GenericEventArgs( T value, TU supportValue ) : base( value )
		{
			SupportValue = supportValue;
		}

		public TU SupportValue { get; set; }
	}

	public class GenericExceptionEventArgs<T> : GenericEventArgs<T>
	{
		public GenericExceptionEventArgs() { }

		public GenericExceptionEventArgs( T value ) : base( value ) { }

		public GenericExceptionEventArgs( Exception ex )
		{
			Exception = ex;
		}

		public GenericExceptionEventArgs( T value, Exception ex ) : base( value )
		{
			Exception = ex;
		}

		public Exception Exception { get; set; }
	}

	public class GenericCancelEventArgs<T> : GenericEventArgs<T>
	{
		public GenericCancelEventArgs() { }

		public GenericCancelEventArgs( T value ) : base( value ) { }

		public GenericCancelEventArgs( bool cancel )
		{
			Cancel = cancel;
		}

		public GenericCancelEventArgs( T value, bool cancel ) : base( value )
		{
			Cancel = cancel;
		}

		public bool Cancel { get; set; }
	}

	public class GenericHandledEventArgs<T> : GenericEventArgs<T>
	{
		public GenericHandledEventArgs() { }

		public GenericHandledEventArgs( T value ) : base( value ) { }

		public GenericHandledEventArgs( T value, bool isHandled ) : base( value )
		{
			IsHandled = isHandled;
		}

		public Boolean IsHandled { get; set; }
	}

	public class GenericExceptionCancelEventArgs<T> : GenericExceptionEventArgs<T>
	{
		public GenericExceptionCancelEventArgs() { }

		public GenericExceptionCancelEventArgs( Exception ex ) : base( ex ) { }

		public GenericExceptionCancelEventArgs( bool cancel )
		{
			Cancel = cancel;
		}

		public GenericExceptionCancelEventArgs( Exception ex, bool cancel ) : base( ex )
		{
			Cancel = cancel;
		}

		public GenericExceptionCancelEventArgs( T value ) : base( value ) { }

		public GenericExceptionCancelEventArgs( T value, Exception ex ) : base( value, ex ) { }

		public GenericExceptionCancelEventArgs( T value, bool cancel ) : base( value )
		{
			Cancel = cancel;
		}

		public GenericExceptionCancelEventArgs( T value, Exception ex, bool cancel ) : base( value, ex )
		{
			Cancel = cancel;
		}

		public bool Cancel { get; set; }
	}

	public class GenericExceptionHandledEventArgs<T> : GenericExceptionEventArgs<T>
	{
		public GenericExceptionHandledEventArgs() { }

		public GenericExceptionHandledEventArgs( Exception ex ) : base( ex ) { }

		public GenericExceptionHandledEventArgs( T value ) : base( value ) { }

		public GenericExceptionHandledEventArgs( T value, Exception ex ) : base( value, ex ) { }

		public Boolean IsHandled { get; set; }
	}

	public class OperationCompleteEventArgs : ExceptionCancelEventArgs
	{
		/// <summary>
		/// One instance shared by every caller, created once by the static constructor as a success
		/// with no exception. Its setters are public, so any change to it is seen wherever Empty is
		/// used.
		/// </summary>
		public static OperationCompleteEventArgs Empty { get; private set; }

		static OperationCompleteEventArgs()
		{
			Empty = new OperationCompleteEventArgs( true, null, false );
		}

		private bool _success = true;
		/// <summary>
		/// The stored flag can only narrow the result. It reads true only when the flag is set,
		/// Exception is null and Cancel is false; for example, success true with Cancel true reads
		/// false.
		/// </summary>
		public bool Success
		{
			get
			{
				return ( _success && Exception == null && !Cancel );
			}
			set
			{
				_success = value;
			}
		}

		/// <summary>
		/// With all defaults the result is a success with no exception or cancel, the same content
		/// as Empty.
		/// </summary>
		public OperationCompleteEventArgs( bool success = true, Exception ex = null, bool cancel = false )
			: base( ex, cancel )
		{
			Success = success;
		}
	}

	public class OperationCompleteEventArgs<T> : GenericExceptionCancelEventArgs<T>
	{
		public static OperationCompleteEventArgs<T> Empty { get; private set; }

		static OperationCompleteEventArgs()
		{
			Empty = new OperationCompleteEventArgs<T>( default(T), null, false );
		}

		/// <summary>
		/// Unlike the non-generic class, there is no stored flag. Success means only that there is
		/// no exception and no cancel, whatever Value holds.
		/// </summary>
		public bool Success
		{
			get
			{
				return ( Exception == null && !Cancel );
			}
		}

		/// <summary>
		/// The result goes into Value. Every parameter is optional, so a call with no arguments
		/// builds a success holding default(T).
		/// </summary>
		public OperationCompleteEventArgs( T result = default(T), Exception ex = null, bool cancelled = false )
			: base( result, ex, cancelled ) { }
	}
}
