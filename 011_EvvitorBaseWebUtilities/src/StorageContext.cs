using System.IO;
using System.Web;

namespace Evvitor.Base.WebUtilities {
	/// <summary>
	/// Provides methods for accessing the EvvitorWeb environment.
	/// </summary>
	public abstract partial class StorageContext {
        protected string EvvitorWebAppUrl {
            get {
				
				var evvitorWebPath = WebApplication.EvvitorWebAppPath; 

                // Recover from a bug in the WPD project which appends an additional relative path "wpddir/" to the conversion target 
                // option so the correct path of EvvitorWeb is computed wrongly.
                while (!Directory.Exists(evvitorWebPath)) {
                    evvitorWebPath = Directory.GetParent(evvitorWebPath).FullName;
                }

                // The grandparent directory is checked; if it is named "plugins", the path goes
                // one level higher.
                var parent = Directory.GetParent(Directory.GetParent(evvitorWebPath).FullName);
                if (parent.Name.ToLower() == "plugins") {
					// non-Developer case: we don't know the location of plugins folder
                    evvitorWebPath = parent.Parent.FullName;
                } else {
					// developer case
                    evvitorWebPath = parent.FullName;
                }

                evvitorWebPath = evvitorWebPath.TrimEnd(new[] { '/', '\\' });

				// The whole file-system path is URL-encoded into a single segment, so the slashes
				// and the drive colon are escaped as well.
				return "/" + HttpUtility.UrlEncode(evvitorWebPath);
            }
        }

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
