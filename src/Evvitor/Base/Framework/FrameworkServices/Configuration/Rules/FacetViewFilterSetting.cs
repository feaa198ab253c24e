/*
 * Configures a keyed facet view filter provider from XML, with text and placeholder text keys and
 * a set of filters that is also exposed read-only through IFilters.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class FacetViewFilterSetting : ProviderSetting<IFacetViewFilter>, IKey<string>, ILocalizedDisplayName, IFilters
	{
		private const string NS = "Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters";

		/// <summary>
		/// Being a HashSet, filters that Filter's equality treats as equal collapse into one entry
		/// when read.
		/// </summary>
		[XmlArray("Filters", Order = 1)]
		[XmlArrayItem("Filter")]
		public HashSet<Filter> Filters { get; set; }

		[XmlAttribute]
		public string Key { get; set; }

		[XmlAttribute]
		public string PlaceholderTextKey { get; set; }

		[XmlAttribute]
		public string TextKey { get; set; }

		IEnumerable<Filter> IFilters.Filters => Filters;

		protected override string DefaultNamespace => NS;
	}
}
