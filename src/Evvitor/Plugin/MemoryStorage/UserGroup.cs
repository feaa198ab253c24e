namespace Evvitor.Plugin.MemoryStorage {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	using Evvitor.Base.Framework;

	/// <summary>
	/// An in-memory user group. Membership is held in the storage's user-group relation, shared
	/// with User.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("UserGroup (Name=(see attributes))")]
	internal sealed class UserGroup: Entity, IUserGroup {
		/// <summary>
		/// UserGroup constructor.
		/// </summary>
		/// <param name="storage">The MemoryStorage context instance in which the UserGroup resides.</param>
		/// <param name="primaryKey">The UserGroup instance's primary key in its MemoryStorage.</param>
		/// <param name="isTransient">The UserGroup instance's persistence state.</param>
		/// <param name="originApp">The identifier of the application from which this UserGroup instance originates.</param>
		/// <param name="originKey">The string representation of this UserGroup instance's key in its origin application.</param>
		internal UserGroup(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, string originApp, string originKey): base(storage, primaryKey, isTransient, originApp, originKey) {
		}

		#region IUserGroup Members

		/// <summary>
		/// This goes through the same relation as User.AddUserGroup, so either side can be used to
		/// add a membership.
		/// </summary>
		public void AddUser(IUser user) {
			lock (Storage) {
				Storage.AddUserGroupRelation(user as User, this);
			}
		}

		public System.Collections.Generic.IEnumerable<IUser> GetUsers() {
			lock (Storage) {
				return Storage.GetUsers(this);
			}
		}

		public bool RemoveUser(IUser user) {
			lock (Storage) {
				return Storage.RemoveUserGroupRelation(user as User, this);
			}
		}

		#endregion

		/// <summary>
		/// Memberships are removed before the base delete, so no user keeps a relation to the
		/// deleted group.
		/// </summary>
		internal override void CascadeDelete() {
			lock (Storage) {
				foreach (IUser user in this.GetUsers()) RemoveUser(user);

				base.CascadeDelete();
			}
		}
	}
}
