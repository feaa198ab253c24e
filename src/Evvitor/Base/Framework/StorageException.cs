namespace Evvitor.Base.Framework
{

	/// <summary>
	/// The base class that all Framework storage exceptions are derived from.
	/// </summary>
	public class StorageException : System.ApplicationException
	{

		/// <summary>
		/// Creates a new instance of StorageException.
		/// </summary>
		public StorageException() { }

		/// <summary>
		/// Creates a new instance of StorageException.
		/// </summary>
		public StorageException(string format, params object[] args) : base(string.Format(format, args)) { }

		/// <summary>
		/// Creates a new instance of StorageException.
		/// </summary>
		public StorageException(System.Exception innerException, string format, params object[] args) : base(string.Format(format, args), innerException) { }
	}
}
