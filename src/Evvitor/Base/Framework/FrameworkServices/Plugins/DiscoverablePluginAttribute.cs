using System;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
	/// <summary>
	/// Marks plugins to be automatically discoverable.
	/// </summary>
	[Serializable, AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class DiscoverablePluginAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new DiscoverablePluginAttribute instance with the specified unique plugin name.
		/// </summary>
		/// <param name="uniquePluginName">The unique plugin name.</param>
		public DiscoverablePluginAttribute(string uniquePluginName)
		{
			// Not checked here; the Plugin constructor rejects a blank name.
			UniquePluginName = uniquePluginName;
		}
		/// <summary>
		/// Initializes a new DiscoverablePluginAttribute instance with the specified unique plugin name.
		/// </summary>
		/// <param name="uniquePluginName">The unique plugin name.</param>
		/// <param name="isInternal">Is this plugin an intenal plugin.</param>
		public DiscoverablePluginAttribute(string uniquePluginName, bool isInternal):this(uniquePluginName)
		{
			// Passed on to Plugin.IsInternal.
			IsInternal = isInternal;
		}

		/// <summary>
		/// Gets whether this is an internal implementation.
		/// </summary>
		public bool IsInternal { get; }

		/// <summary>
		/// Gets the unique name of this implementation.
		/// </summary>
		public string UniquePluginName { get; }
	}
}
