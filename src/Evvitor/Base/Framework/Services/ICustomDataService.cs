/*
 * Keyed service that checks key/value settings with IsValid and, from those settings and a proxy,
 * returns an untyped data object from GetData, writing to the event log it is given.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Services
{
	public interface ICustomDataService : IService
	{
		string Key { get; }
		object GetData(IEnumerable<KeyValueSetting> settings, ProxyBase proxy, IEventLog log);
		bool IsValid(IEnumerable<KeyValueSetting> settings);
	}
}
