/*
 * Represents a row layout node mirroring the column layout: children are rows, columns or facet
 * view references by element name, and collecting references walks them depth-first in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class LayoutFacetViewRowLayout : LayoutFacetViewPartOfLayout
	{
		[XmlElement("ColumnLayout", typeof(LayoutFacetViewColumnLayout))]
		[XmlElement("RowLayout", typeof(LayoutFacetViewRowLayout))]
		[XmlElement("FacetViewRef", typeof(LayoutFacetViewRef))]
		public Base.Framework.Utilities.SyncableLinkedList<LayoutFacetViewPartOfLayout> Items { get; } = new Base.Framework.Utilities.SyncableLinkedList<LayoutFacetViewPartOfLayout>();

		internal override IEnumerable<LayoutFacetViewRef> GetAllFacetViewRefs() => Items.SelectMany(i => i.GetAllFacetViewRefs());
	}
}
