/*
 * Serves as the abstract base of layout tree nodes, carrying default and navigation-target flags
 * and size bounds; each subclass supplies the recursive collection of facet view references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public abstract class LayoutFacetViewPartOfLayout
	{
		private int _size;

		[XmlAttribute]
		[DefaultValue(false)]
		public bool IsDefault { get; set; }

		[XmlAttribute]
		[DefaultValue(false)]
		public bool IsNavigationTarget { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int MinSize { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int Size { get => _size; set => _size = value; }

		/// <summary>
		/// Starting at Int32.MaxValue matches the DefaultValue, so an omitted attribute and the
		/// written default agree and the value is not serialized.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(Int32.MaxValue)]
		public int MaxSize { get; set; } = Int32.MaxValue;

		internal abstract IEnumerable<LayoutFacetViewRef> GetAllFacetViewRefs();
	}
}
