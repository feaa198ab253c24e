using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
	{
	/// <summary>
	/// Plugin entry read from XML attributes: a configuration string plus how the plugin is
	/// executed.
	/// </summary>
	public class PluginSetting
		{
		[XmlAttribute("Configuration")]
		public string Configuration { get; set; }

		[XmlAttribute("ExecutionMode")]
		public ExecutionMode ExecutionMode { get; set; }
		}
	}
