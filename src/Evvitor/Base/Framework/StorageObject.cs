using System;

namespace Evvitor.Base.Framework
{
	/// <summary>
	/// A wrapper around rootobject.
	/// Used by plugins for accessing objects without fully loading everything.
	/// </summary>
	public class StorageObject
	{
		/// <summary>
		/// Create a new instance of <seealso cref="StorageObject"/>.
		/// </summary>
		/// <param name="objectType">The type of the storable.</param>
		/// <param name="untypedKey">The key of the storable</param>
		/// <param name="obj">The storable.</param>
		public StorageObject(Type objectType, string untypedKey, object obj)
		{
			// Key is kept untyped as a string, so callers must know the key format of the given
			// type.
			this.Type = objectType;
			this.Key = untypedKey;
			this.Object = obj;
		}

		/// <summary>
		/// The key.
		/// </summary>
		public virtual string Key { get; private set; }

		/// <summary>
		/// The storable.
		/// </summary>
		public virtual object Object { get; private set; }

		/// <summary>
		/// The type of the <see cref="Object"/>.
		/// </summary>
		public virtual Type Type { get; private set; }
	}
}
