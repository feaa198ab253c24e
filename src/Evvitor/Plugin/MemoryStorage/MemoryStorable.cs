using System;
using System.Runtime.CompilerServices;

using Evvitor.Base.Framework;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage {
	/// <summary>
	/// Lock order is always the owning storage, never the instance, so every storable of one
	/// storage shares a single lock.
	/// </summary>
	[Serializable]
	abstract class MemoryStorable : IStorable {
		#region Constants

		/// <summary>
		/// Hint passed to the storage's change tracking so UndoValueChange can tell which field to
		/// restore.
		/// </summary>
		const string IsTransientHint = "MemoryStorable._isTransient";

		#endregion
		#region Fields

		readonly MemoryStorage _storage;

		bool _isTransient;

		#endregion
		#region Construction

		/// <summary>
		///   Initializes a new instance of memory storable.
		/// </summary>
		/// <param name="storage">Storage instance.</param>
		/// <param name="primaryKey">Primary key.</param>
		/// <param name="isTransient">Persistence state.</param>
		/// <exception cref="ArgumentNullException">If <paramref name="storage" /> or <paramref name="primaryKey" /> is <c>null</c>.</exception>
		/// <exception cref="ArgumentException">If <paramref name="primaryKey" /> is not a primary key of the storage represented by <paramref name="storage" />.</exception>
		protected MemoryStorable(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient) {
			if (storage == null) {
				throw new ArgumentNullException("storage");
			}
			if (primaryKey == null) {
				throw new ArgumentNullException("primaryKey");
			}
			// A key belongs to exactly one storage; mixing storages is rejected before any state
			// is set.
			if (primaryKey.Storage != storage) {
				throw new ArgumentException(Evvitor.Plugin.MemoryStorage.Properties.Resources.ObjectReferencesInvalidStorageError, "primaryKey");
			}

			_storage = storage;
			PrimaryKey = primaryKey;
			// The initial state is assigned directly, so construction itself records no tracked
			// change.
			_isTransient = isTransient;
		}

		#endregion
		#region Properties

		/// <summary>
		///   Gets whether the physical state of the element object is persistent.
		/// </summary>
		public bool IsPersistent {
			get {
				lock (this.Storage) {
					return !this.IsTransient;
				}
			}
			// Routed through IsTransient so the change is tracked exactly once.
			internal set {
				lock (this.Storage) {
					this.IsTransient = !value;
				}
			}
		}

		/// <summary>
		///   Gets whether the physical state of the element object is transient.
		/// </summary>
		public bool IsTransient {
			get {
				lock (this.Storage) {
					return _isTransient;
				}
			}
			internal set {
				lock (this.Storage) {
					// The old value is recorded before assignment; reversing these steps would
					// record the new value as the original.
					this.Storage.TrackValueChange(this, MemoryStorable.IsTransientHint, _isTransient, value);
					_isTransient = value;
				}
			}
		}

		/// <summary>
		///   Gets the primary key associated with this instance.
		/// </summary>
		IPrimaryKey IStorable.PrimaryKey {
			get {
				return this.PrimaryKey;
			}
		}

		/// <summary>
		///   Gets the storage system that manages the entities.
		/// </summary>
		IStorage IStorable.Storage {
			get {
				return _storage;
			}
		}

		internal MemoryPrimaryKey PrimaryKey {
			get;
		}

		/// <summary>
		///   Gets the storage system that manages the entities.
		/// </summary>
		internal MemoryStorage Storage {
			get {
				return _storage;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// No-op by default; subclasses remove dependents here.
		/// </summary>
		internal virtual void CascadeDelete() {

		}

		internal virtual void UndoValueChange(string hint, object originalValue, object changedValue) {
			lock (this.Storage) {
				if (hint == IsTransientHint) {
					// Restores the field directly, bypassing the setter, so an undo is not itself
					// tracked.
					_isTransient = (bool)originalValue;
				}
			}
		}

		#endregion
	}
}
