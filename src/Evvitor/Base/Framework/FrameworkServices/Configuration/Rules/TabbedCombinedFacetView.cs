/*
 * Models a combined facet view shown as tabs over an ordered list of facet view references, with a
 * key lookup built over that list; its type is pinned to TabbedCombinedView and it is hierarchical
 * when any referenced view is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class TabbedCombinedFacetView : FacetView, ICombinedFacetView
	{
		public TabbedCombinedFacetView()
		{
			// Keys compare with invariant culture, ignoring case; the lookup is built from the
			// get-only list that deserialization later fills.
			FacetViewRefs = OrderedFacetViewRefs.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public bool AppendAutoViews { get; set; }

		[XmlArray("FacetViews", Order = 0)]
		[XmlArrayItem("FacetViewRef")]
		public Base.Framework.Utilities.SyncableLinkedList<CombinedFacetViewRef> OrderedFacetViewRefs { get; } = new Base.Framework.Utilities.SyncableLinkedList<CombinedFacetViewRef>();

		[XmlIgnore]
		public System.Collections.ObjectModel.ReadOnlyDictionary<string, CombinedFacetViewRef> FacetViewRefs { get; private set; }

		[XmlAttribute("HideSplitter")]
		[DefaultValue(false)]
		public bool HideSplitter { get; set; }

		/// <summary>
		/// The list is never null, so no null guard is needed here, unlike the layout view; an
		/// empty list gives false.
		/// </summary>
		public override bool IsHierarchical => this.GetAllFacetViewRefs().Select(fvr => FacetType.FacetViews[fvr.Key]).Any(f => f.IsHierarchical);

		[XmlIgnore]
		public override FacetViewType Type
		{
			get => FacetViewType.TabbedCombinedView;

			// Other values are only logged as a warning, and the base type is still set to
			// TabbedCombinedView.
			set
			{
				if (value != FacetViewType.TabbedCombinedView) {
					LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "You cannot set FacetViewType of a tabbed combined view to {Value}", value);
				}

				base.Type = FacetViewType.TabbedCombinedView;
			}
		}

		/// <summary>
		/// Returns the ordered list itself, so references come in the order the XML declared them.
		/// </summary>
		public IEnumerable<IFacetViewRef> GetAllFacetViewRefs() => OrderedFacetViewRefs;
	}
}
