/*
 * JSON model of one element sent to a graphic service. Newtonsoft writes Id, VersionId,
 * Properties, Attributes, Related and Children in that order and nests child elements recursively.
 * The internal constructor also keeps the proxy, the element settings and an expanded context
 * token, which are marked JsonIgnore and never written.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
	public sealed class GraphicServiceElement
	{
		[JsonProperty(Order = 3)]
		public List<ElementAttribute> Attributes { get; } = new List<ElementAttribute>();

		[JsonProperty(Order = 5)]
		public List<GraphicServiceElement> Children { get; } = new List<GraphicServiceElement>();

		[JsonProperty(Order = 2)]
		public GraphicServiceElementProperties Properties { get; set; } = new GraphicServiceElementProperties();

		[JsonProperty(Order = 4)]
		public List<GraphicServiceElementsRelated> Related { get; } = new List<GraphicServiceElementsRelated>();

		/// <summary>
		/// Leaves Proxy, ElementSettings and ExpandedToken null.
		/// </summary>
		public GraphicServiceElement()
		{
		}

		internal GraphicServiceElement(ContextToken token, ProxyBase proxy, ElementSettings elementSettings, string id)
		{
			Proxy = proxy;
			ElementSettings = elementSettings;
			ExpandedToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy);
			Id = id;
		}

		[JsonIgnore]
		public ElementSettings ElementSettings { get; }

		[JsonIgnore]
		public ContextToken ExpandedToken { get; }

		[JsonProperty(Order = 0)]
		public string Id { get; set; }

		[JsonIgnore]
		public ProxyBase Proxy { get; }

		/// <summary>
		/// Stored nowhere here and read from Properties each time.
		/// </summary>
		[JsonProperty(Order = 1)]
		public string VersionId => Properties.VersionId;

		/// <summary>
		/// Newtonsoft calls these ShouldSerialize methods, so an empty list is left out of the JSON
		/// instead of being written as an empty array.
		/// </summary>
		public bool ShouldSerializeAttributes() => Attributes.Count > 0;

		public bool ShouldSerializeChildren() => Children.Count > 0;

		public bool ShouldSerializeRelated() => Related.Count > 0;
	}
}
