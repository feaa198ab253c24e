using System;

namespace Evvitor.Base.Framework
{
	

	/// <summary>
	/// The arguments of the <see cref="IStorageLockHandler.LockChanged"/> event.
	/// </summary>
	public class StorageLockStateChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Both levels are kept so handlers can react to the direction of the change.
		/// </summary>
		public StorageLockStateChangedEventArgs( StorageLockState oldLock, StorageLockState newLock )
		{
			this.OldLock = oldLock;
			this.NewLock = newLock;
		}

		/// <summary>
		/// The new access level of the storage.
		/// </summary>
		public StorageLockState NewLock { get; private set; }

		/// <summary>
		/// The old access level of the storage.
		/// </summary>
		public StorageLockState OldLock { get; private set; }
	}
}
