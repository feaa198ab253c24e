using System.Collections.Concurrent;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// The registered plugins by name; an unknown name yields null instead of an exception.
	/// </summary>
	public sealed class PluginDictionary : ConcurrentDictionary<string, Plugin>
	{
		/// <summary>
		/// Gets the plugin registered under the name, or null.
		/// </summary>
		/// <param name="name">The unique plugin name.</param>
		public new Plugin this[string name] => name != null && TryGetValue(name, out var plugin) ? plugin : null;
	}
}
