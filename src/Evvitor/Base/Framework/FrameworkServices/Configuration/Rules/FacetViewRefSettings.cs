/*
 * Holds the editor or viewer settings of a facet view reference: an optional collapsed group name
 * and whether it starts collapsed.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class FacetViewRefSettings
	{
		[XmlAttribute]
		[DefaultValue(null)]
		public string CollapsedGroup { get; set; }

		[XmlAttribute]
		[DefaultValue(false)]
		public bool IsInitiallyCollapsed { get; set; }
	}
}
