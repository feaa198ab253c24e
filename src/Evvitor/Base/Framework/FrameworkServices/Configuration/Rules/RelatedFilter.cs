/*
 * Extends a type reference with an access mode, set to ReadWrite in the constructor so the
 * starting value matches its DefaultValue when the attribute is absent.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class RelatedFilter : TypeRef
	{
		public RelatedFilter()
		{
			AccessMode = FilterAccessMode.ReadWrite;
		}

		[XmlAttribute]
		[DefaultValue(FilterAccessMode.ReadWrite)]
		public FilterAccessMode AccessMode { get; set; }
	}
}
