namespace Evvitor.Plugin.MemoryStorage {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;

	/// <summary>
	/// An in-memory user entity. Name and Password are held as application properties, not fields.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("User Name=(see attributes))")]
	internal sealed class User: Entity, IUser {
		#region Constructors

		/// <summary>
		/// User constructor, initializes all fields to default values.
		/// </summary>
		/// <remarks>
		/// This constructor is only for use by the MemoryStorage.
		/// Use MemoryStorage.CreateUser to create a User.
		/// </remarks>
		/// <param name="storage">The MemoryStorage that contains this User instance.</param>
		/// <param name="primaryKey">The User instance's primary key.</param>
		/// <param name="isTransient">The User instance's persistence state.</param>
		/// <param name="originApp">The identifier of the application from which this User instance originates.</param>
		/// <param name="originKey">The string representation of this User instance's key in its origin application.</param>
		/// <param name="name">The value of the User' Name property.</param>

		internal User(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, string originApp, string originKey, string name): base(storage, primaryKey, isTransient, originApp, originKey) {
			// Set application attributes
			this.Name = name;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Always false for users of this storage.
		/// </summary>
		public bool IsPrivileged {
			get {
				return false;
			}
		}
		public string Name {
			get {
				lock (Storage) {
					return this.GetApplicationProperty<string>("Name");
				}
			}
			set {
				lock (Storage) {
					this.SetApplicationProperty<string>(value, "Name");
				}
			}
		}
		public string Password {
			get {
				lock (Storage) {
					return this.GetApplicationProperty<string>("Password");
				}
			}
			set {
				lock (Storage) {
					this.SetApplicationProperty<string>(value, "Password");
				}
			}
		}

		#endregion

		public void AddUserGroup(IUserGroup userGroup) {
			lock (Storage) {
				Storage.AddUserGroupRelation(this, userGroup as UserGroup);
			}
		}
		public IEnumerable<IUserGroup> GetUserGroups() {
			lock (Storage) {
				return Storage.GetUserGroups(this);
			}
		}
		public bool RemoveUserGroup(IUserGroup userGroup) {
			lock (Storage) {
				return Storage.RemoveUserGroupRelation(this, userGroup as UserGroup);
			}
		}

		/// <summary>
		/// Group memberships are removed before the base delete, so no group keeps a relation to
		/// the deleted user.
		/// </summary>
		internal override void CascadeDelete() {
			lock (Storage) {
				foreach (IUserGroup userGroup in this.GetUserGroups()) RemoveUserGroup(userGroup);

				base.CascadeDelete();
			}
		}
	}
}
