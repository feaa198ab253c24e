/*
 * Keyed service that checks settings with IsValid and compiles them against a proxy into an
 * untyped content object, logging to the given event log.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Services
{
	public interface IDynamicContentService : IService
	{
		string Key { get; }
		object Compile(IEnumerable<KeyValueSetting> settings, ProxyBase proxy, IEventLog log);
		bool IsValid(IEnumerable<KeyValueSetting> settings);
	}
}
