/*
 * Models a facet view whose content is a tree of row and column layouts ending in facet view
 * references; its type is pinned to LayoutView, and it counts as hierarchical when any referenced
 * view is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class LayoutFacetView : FacetView, ICombinedFacetView
	{
		[XmlAttribute("HideSplitter")]
		[DefaultValue(false)]
		public bool HideSplitter { get; set; }

		/// <summary>
		/// Each reference key is looked up in FacetType.FacetViews; with no layout the null result
		/// becomes an empty sequence, so the answer is false.
		/// </summary>
		public override bool IsHierarchical => (this.GetAllFacetViewRefs() ?? Enumerable.Empty<IFacetViewRef>()).Select(fvr => FacetType.FacetViews[fvr.Key]).Any(f => f.IsHierarchical);

		[XmlElement("ColumnLayout", typeof(LayoutFacetViewColumnLayout), Order = 10)]
		[XmlElement("RowLayout", typeof(LayoutFacetViewRowLayout), Order = 10)]
		public LayoutFacetViewPartOfLayout Layout { get; set; }

		[XmlIgnore]
		public override FacetViewType Type
		{
			get => FacetViewType.LayoutView;

			// Any other value is only logged as a warning, and the base type is still set to
			// LayoutView, so neither callers nor deserialization can change it.
			set
			{
				if (value != FacetViewType.LayoutView) {
					LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "You cannot set FacetViewType of this view to {Value}", value);
				}

				base.Type = FacetViewType.LayoutView;
			}
		}

		public LayoutFacetView() { }

		/// <summary>
		/// Returns null when no layout is set, which callers must handle as IsHierarchical does.
		/// </summary>
		public IEnumerable<IFacetViewRef> GetAllFacetViewRefs() => Layout?.GetAllFacetViewRefs();
	}
}
