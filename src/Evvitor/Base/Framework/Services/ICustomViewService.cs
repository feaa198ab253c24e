/*
 * Keyed service that checks settings with IsValid and compiles a named view from them into an
 * untyped object, logging to the given event log.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Services
{
	public interface ICustomViewService : IService
	{
		string Key { get; }
		object Compile(string name, IEnumerable<KeyValueSetting> settings, IEventLog log);
		bool IsValid(IEnumerable<KeyValueSetting> settings);
	}
}
