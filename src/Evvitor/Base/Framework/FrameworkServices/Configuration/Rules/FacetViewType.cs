/*
 * Flag set of facet view kinds stored in a ulong, in which most kinds carry a base flag.
 * Hierarchical is 1, Flat is 4 and SingleItem is 8, so TreeList is 1|16 = 17 and Grid is 4|32 =
 * 36.
 */
using System;
using System.Xml.Serialization;
//Nicht löschen! Benötigt für AssemblyDoc.

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	[Flags]
	public enum FacetViewType : ulong
	{
		[XmlIgnore]
		None					= 0,
		[XmlIgnore]
		Hierarchical			= 1 << 0,
		[XmlIgnore]
		Flat					= 1 << 2,
		[XmlIgnore]
		SingleItem				= 1 << 3,
		TreeList				= Hierarchical | 1 << 4,
		Grid					= Flat | 1 << 5,
		Table					= 1 << 6 | SingleItem,
		Diagram					= 1 << 7 | SingleItem,
		List					= 1 << 8 | Flat,
		Insert					= 1 << 9 | SingleItem,
		ExternalFrame			= 1 << 10 | SingleItem,
		DiagramEditor			= 1 << 11 | SingleItem,
		CombinedView			= 1 << 12,
		Search					= 1 << 13 | SingleItem,
		ReleaseCycleDiagram		= 1 << 14 | SingleItem,
		PropertyGrid			= 1 << 15 | SingleItem,
		OverviewPage			= 1 << 16 | SingleItem,
		/// <summary>
		/// Base flags pass down through chains: Related is 1&lt;&lt;17 plus Table, so it also
		/// carries SingleItem, and HasFlag(Table) is true for it.
		/// </summary>
		Related					= 1 << 17 | Table,
		/// <summary>
		/// TabbedCombinedView and LayoutView both include bit 12 of CombinedView, so a CombinedView
		/// test matches all three.
		/// </summary>
		TabbedCombinedView		= 1 << 18 | CombinedView,
		Report					= 1 << 19 | SingleItem,
		Translate				= 1 << 20 | SingleItem,
		SelectionTreeList		= 1 << 21 | TreeList,
		LayoutView				= 1 << 22 | CombinedView,
		Breadcrumb              = 1 << 23 | Hierarchical,
		Blank					= 1 << 24 | SingleItem,
		Document				= 1 << 25 | Hierarchical,
		Header					= 1 << 26 | SingleItem,
		AdvancedDialog			= 1 << 27 | SingleItem,
	}
}
