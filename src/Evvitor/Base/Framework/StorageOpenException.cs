namespace Evvitor.Base.Framework
{
	/// <summary>
	/// Occurs when opening the RootStorable failed.
	/// </summary>
	public class StorageOpenException : StorageException
	{
		/// <summary>
		/// Creates a new instance of <seealso cref="StorageOpenException"/>
		/// </summary>
		public StorageOpenException() { }
	}
}
