/*
 * Represents a leaf of the layout tree that points by key to a facet view, with an optional scope,
 * width and height bounds, filters, and separate editor and viewer settings; collecting references
 * from it yields only itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class LayoutFacetViewRef : LayoutFacetViewPartOfLayout, IFacetViewRef, IFilters
	{
		private int _width;

		[XmlElement(Order = 1)]
		[DefaultValue(null)]
		public FacetViewRefSettings EditorSettings { get; set; }

		/// <summary>
		/// Order values put Filters first, then EditorSettings, then ViewerSettings in the XML.
		/// </summary>
		[XmlArray("Filters", Order = 0)]
		[XmlArrayItem("Filter")]
		public SyncableLinkedList<Filter> Filters { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int Height { get; set; }

		[XmlAttribute("Key")]
		public string Key { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int MinHeight { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int MinWidth { get; set; }

		/// <summary>
		/// Max bounds start at Int32.MaxValue, matching their DefaultValue, so an unset maximum is
		/// not written back.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(Int32.MaxValue)]
		public int MaxHeight { get; set; } = Int32.MaxValue;

		[XmlAttribute]
		[DefaultValue(Int32.MaxValue)]
		public int MaxWidth { get; set; } = Int32.MaxValue;

		[XmlAttribute("Scope")] 
		public string Scope { get; set; }

		[XmlElement(Order = 2)]
		[DefaultValue(null)]
		public FacetViewRefSettings ViewerSettings { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int Width { get => _width; set => _width = value; }

		IEnumerable<Filter> IFilters.Filters => Filters;

		internal override IEnumerable<LayoutFacetViewRef> GetAllFacetViewRefs() => this.YieldThis();
	}
}
