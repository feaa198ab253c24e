namespace Evvitor.Plugin.MemoryStorage {
	using System;
	using System.Diagnostics;

	using Evvitor.Base.Framework;

	/// <summary>
	/// An in-memory file entity. Its contents stay with the storage until SetData marks the file
	/// dirty.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("StorageFile (Name=(see attributes))")]
	internal sealed class StorageFile: Entity, IFile {
		#region Hint Constants

		private const string ExtensionHint = "StorageFile._extension";
		private const string MimeTypeHint = "StorageFile._mimeType";
		private const string NameHint = "StorageFile._name";

		#endregion

		#region Fields

		/// <summary>
		/// _data is only read while IsDirty is true. Before that, the bytes come from the storage.
		/// </summary>
		private byte[] _data;
		private string _extension;
		private string _mimeType;
		private string _name;

		#endregion

		#region Constructors

		/// <summary>
		/// StorageFile constructor, initializes all fields to default values.
		/// </summary>
		/// <remarks>
		/// This constructor is only for use by the MemoryStorage.
		/// Use MemoryStorage.CreateFile to create a StorageFile.
		/// </remarks>
		/// <param name="storage">The MemoryStorage that contains this StorageFile instance.</param>
		/// <param name="primaryKey">The StorageFile instance's primary key.</param>
		/// <param name="isTransient">The StorageFile instance's persistence state.</param>
		/// <param name="originApp">The identifier of the application from which this StorageFile instance originates.</param>
		/// <param name="originKey">The string representation of this StorageFile instance's key in its origin application.</param>
		/// <param name="name">The value of the StorageFile' Name property.</param>

		internal StorageFile(MemoryStorage storage, MemoryPrimaryKey primaryKey, bool isTransient, string originApp, string originKey, string name): base(storage, primaryKey, isTransient, originApp, originKey) {
			// Set field default values
			this._name = name;
		}

		#endregion

		#region Properties

		public string Extension {
			get {
				lock (Storage) {
					return this._extension;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, ExtensionHint, this._extension, value);
					this._extension = value;
				}
			}
		}
		public string MimeType {
			get {
				lock (Storage) {
					return this._mimeType;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, MimeTypeHint, this._mimeType, value);
					this._mimeType = value;
				}
			}
		}
		public string Name {
			get {
				lock (Storage) {
					return this._name;
				}
			}
			set {
				lock (Storage) {
					Storage.TrackValueChange(this, NameHint, this._name, value);
					this._name = value;
				}
			}
		}

		#endregion

		internal bool IsDirty {
			get;
			set;
		}
		public byte[] GetData() {
			// Once SetData has been called, the in-memory bytes win over the stored copy.
			return (this.IsDirty) ? this._data : Storage.GetFile(this);
		}
		/// <summary>
		/// Data changes are not tracked through a hint, so undo does not restore them. The array is
		/// kept as passed, not copied.
		/// </summary>
		public void SetData(byte[] data) {
			this._data = data;
			this.IsDirty = true;
		}

		/// <summary>
		/// This replaces the base delete without calling it: the file is only marked for deletion
		/// in the storage.
		/// </summary>
		internal override void CascadeDelete() {
			Storage.MarkDeleteFile(this);
		}
	}
}
