using System;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Tallavel.Utilities;

namespace Tallavel.Types {
	/// <summary>
	/// Object that can be disposed.
	/// </summary>
	public abstract class DisposableBase : IDisposable, IEquatable<DisposableBase> {
		#region SafeValue Helpers

		/// <summary>
		/// Helper for when one, both, or neither values may be null.
		/// </summary>
		/// <param name="o1">Object 1.</param>
		/// <param name="o2">Object 2.</param>
		public static bool Equals(object o1, object o2) {
			if (o1.IsNull()) {
				return o2.IsNull();
			}
			if (o2.IsNull()) {
				return false;
			}
			if (SafeValue.ReferenceEquals(o1, o2)) {
				return true;
			}
			var d1 = o1 as DisposableBase;
			if (d1 != null) {
				var d2 = o2 as DisposableBase;
				if (d2 != null) {
					// Only distinct references get here, so this always yields false.
					return Equals(d1, d2);
				}
			}
			// Reached when both are non-null, not the same reference, and at least one is not a
			// DisposableBase.
			throw new ArgumentException("Invalid object type(s) passed to DisposableBase.Equals.");
		}

		/// <summary>
		/// Helper for when one, both, or neither values may be null.
		/// This avoids additional exceptions for situations where
		/// both objects being compared are of null type.
		/// </summary>
		/// <param name="o1">Object 1.</param>
		/// <param name="o2">Object 2.</param>
		public static bool Equals(DisposableBase o1, DisposableBase o2) {
			if (o1.IsNull()) {
				return o2.IsNull();
			}
			if (o2.IsNull()) {
				return false;
			}
			if (SafeValue.ReferenceEquals(o1, o2)) {
				return true;
			}
			return false;
		}

		#endregion //SafeValue Helpers

		/// <summary>
		/// Destructor calls Dispose.
		/// </summary>
		~DisposableBase() {
			// Only OnDisposed runs from here; OnDisposing is skipped and IsDisposed is not set.
			Dispose(false);
		}

		/// <summary>
		/// Name of this instance.
		/// </summary>
		protected virtual string NameString { get { return GetType().Name; } }
		/// <summary>
		/// Has this instance has been disposed of.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public virtual bool IsDisposed {
			get;
			protected set;
		}
		/// <summary>
		/// Is this instance in the process of being disposed.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public virtual bool IsDisposing {
			get;
			protected set;
		}

		/// <summary>
		/// Release unmanaged and managed resources to destroy.
		/// </summary>
		public void Dispose() {
			if (IsDisposed) {
				return;
			}
			try {
				Dispose(true);
			} finally {
				// Set even if Dispose(true) throws, so a later Dispose call returns at once.
				IsDisposed = true;
			}
			// Skipped when Dispose(true) throws, so the finalizer can still run Dispose(false)
			// later.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release unmanaged and (optionally) managed resouces if disposing is true.
		/// </summary>
		/// <param name="disposing">
		/// Whether we should dispose unmanaged and managed resources.
		/// If false, we're finailizing and only dispose unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				IsDisposing = true;
				try {
					OnDisposing();
				} finally {
					// Reset even when OnDisposing throws.
					IsDisposing = false;
				}
			}
			// Runs on both paths. IsDisposing is false again here, and IsDisposed is still false.
			OnDisposed();
		}

		/// <summary>
		/// Called after `IsDisposing` is `true` and before `IsDisposed` is `true`.
		/// </summary>
		protected virtual void OnDisposing() {
		}

		/// <summary>
		/// Called after `IsDisposing` and `IsDisposed` are `true`.
		/// </summary>
		protected virtual void OnDisposed() {
		}

		/// <summary>
		/// Get hash code override.
		/// </summary>
		public override int GetHashCode() {
			// Identity hash, which matches reference-only equality.
			return base.GetHashCode();
		}

		/// <summary>
		/// Equals override that never returns null.
		/// </summary>
		/// <param name="obj">Other this.</param>
		public override bool Equals(object obj) {
			// Goes to the static DisposableBase overload, so equality is reference identity only;
			// an obj of any other type becomes null and compares false.
			return Equals(obj as DisposableBase, this);
		}

		/// <summary>
		/// Equality operator that never returns null.
		/// </summary>
		/// <param name="o1">Object 1.</param>
		/// <param name="o2">Object 2.</param>
		/// <returns>True if o1 is equal to o2 or both are null; otherwise, false</returns>
		public static bool operator ==(DisposableBase o1, DisposableBase o2) {
			if (!o1.IsNull()) {
				return o1.Equals(o2);
			}
			if (!o2.IsNull()) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Inequality operator that never returns null.
		/// </summary>
		/// <param name="o1">Object 1.</param>
		/// <param name="o2">Object 2.</param>
		public static bool operator !=(DisposableBase o1, DisposableBase o2) {
			if (!o1.IsNull()) {
				return !o1.Equals(o2);
			}
			if (!o2.IsNull()) {
				return true;
			}
			return false;
		}

		bool IEquatable<DisposableBase>.Equals(DisposableBase o) {
			// The cast to object routes this to the Equals override instead of back into this
			// method.
			return this.Equals((object)o);
		}
	}
}
