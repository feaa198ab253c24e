using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// Data source that returns a fixed, in-memory feed; it does not read the settings, proxy or
	/// log it is given.
	/// </summary>
	public class RssFeedDataService : ICustomDataService
	{	
		/// <summary>
		/// Represents an RSS feed item.
		/// </summary>
		public class FeedItem
		{
			/// <summary>
			/// Gets or sets the text of this feed item.
			/// </summary>
			public string Text { get; set; }

			/// <summary>
			/// Gets or sets the title of this feed item.
			/// </summary>
			public string Title { get; set; }
		}

		/// <summary>
		/// Gets a key that identifies this plugin.
		/// </summary>
		public string Key => "RssFeedDataService";

		/// <summary>
		/// Gets the sequence order of this plugin.
		/// </summary>
		public int Sequence => 100;

		/// <summary>
		/// Gets a human-readable name for this service.
		/// </summary>
		public string ServiceName => "RSS Feed Data Service";

		/// <summary>
		/// Gets the data.
		/// Every invocation of this service will result in a new data collection being returned by this method; this method will never return null.
		/// </summary>
		public object GetData(IEnumerable<KeyValueSetting> settings, ProxyBase proxy, IEventLog log)
        {
	        // A new list is built on every call, so callers may change the result without
	        // affecting later calls.
	        return new List<FeedItem>(){
		        new FeedItem() {
			        Title = "foo",
			        Text = "bar"
		        }	        
	        };
        }

		/// <summary>
		/// Checks whether the content of this service is still equal to the data object returned by the GetData method.
		/// </summary>
		public bool IsValid(IEnumerable<KeyValueSetting> settings)
		{
			// The data never changes, so a previously returned collection is always reported as
			// still current.
			return true;
		}
	}
}
