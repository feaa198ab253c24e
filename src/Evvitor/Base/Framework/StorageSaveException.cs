namespace Evvitor.Base.Framework
{
	/// <summary>
	/// Occurs when saving the RootStorable failed.
	/// </summary>
	public class StorageSaveException : StorageException
	{

		/// <summary>
		/// Creates a new instance of <seealso cref="StorageSaveException"/>
		/// </summary>
		public StorageSaveException(string format, params object[] args) : base(format, args) { }

		/// <summary>
		/// Creates a new instance of <seealso cref="StorageSaveException"/>
		/// </summary>
		public StorageSaveException(System.Exception innerException, string format, params object[] args) : base(innerException, format, args)
		{
		}
	}
}
