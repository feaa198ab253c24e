using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// Data source of the "DynamicAttributes" custom view: the dynamic attributes of the proxy's
	/// item, grouped and sorted as the settings (Filter, GroupsFromHierarchy, DefaultTitle) say.
	/// </summary>
	public class DynamicAttributeDataService : ICustomDataService
	{
		public string Key => "DynamicAttributes";

		public int Sequence => 100;

		public string ServiceName => "Dynamic attribute data service";

		/// <summary>
		/// A new container is built on every call, so it shows the attributes as they are now.
		/// </summary>
		public object GetData(IEnumerable<KeyValueSetting> settings, ProxyBase proxy, IEventLog log)
		{
			return new DynamicAttributeContainer(settings, proxy);
		}

		/// <summary>
		/// Any settings are accepted; the container reads the ones it knows.
		/// </summary>
		public bool IsValid(IEnumerable<KeyValueSetting> settings)
		{
			return true;
		}
	}
}
