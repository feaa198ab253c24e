using System.IO;
using System.Web;

namespace Evvitor.Base.WebUtilities {
	/// <summary>
	/// Provides methods for accessing the EvvitorWeb environment.
	/// </summary>
	public abstract partial class StorageContext {
		/// <summary>
		/// Identifies the current storage collection context.
		/// </summary>
		protected abstract override string CollectionIdUrlPart { get; }

		/// <summary>
		/// Identifies the current storage context.
		/// </summary>
		protected abstract override string StorageIdUrlPart { get; }
	}
}
