/*
 * Builds a JSON-serializable tree from a proxy and writes such a tree back into a proxy. Reading
 * goes through FromProxy, which runs the private constructor: it computes the Id and fills
 * Properties, then, as the ElementSettings flags say, adds attributes, related elements, children,
 * content and the root path. Each nested entry is built again through FromProxy with narrower
 * settings. Queries use an expanded token made once per element, while nested elements receive the
 * original token and expand it themselves. Writing goes through WriteToProxy, which writes
 * properties, then attributes, and only logs for relations.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public sealed class Element
	{
		/// <summary>
		/// Built from _token and _proxy in the constructor; every lookup of API properties,
		/// children, content, related elements and root path goes through it.
		/// </summary>
		private readonly ContextToken _expandedToken;

		private readonly ProxyBase _proxy;

		private readonly ElementSettings _settings;

		private readonly ContextToken _token;

		/// <summary>
		/// Order fixes the JSON sequence as Properties, Attributes, Related, Children, Content,
		/// RootPath; the ShouldSerialize methods below leave empty lists out.
		/// </summary>
		[JsonProperty(Order = 1)]
		public List<ElementAttribute> Attributes { get; } = new List<ElementAttribute>();

		[JsonProperty(Order = 4)]
		public List<Element> Children { get; } = new List<Element>();

		[JsonProperty(Order = 5)]
		public List<Element> Content { get; } = new List<Element>();

		public string Id { get; set; }

		[JsonProperty(Order = 0)]
		public ElementProperties Properties { get; set; } = new ElementProperties();

		[JsonProperty(Order = 2)]
		public List<ElementRelated> Related { get; } = new List<ElementRelated>();

		[JsonProperty(Order = 6)]
		public List<Element> RootPath { get; } = new List<Element>();

		public Element()
		{
		}

		private Element(ContextToken token, ProxyBase proxy, ElementSettings settings)
		{
			_token = token;
			_proxy = proxy;
			_settings = settings;
			// Must be set before the Resolve steps below, since each of them reads _expandedToken.
			_expandedToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy);
			Id = GetId(proxy, token.Context.Behaviours.ReleaseBehaviour);
			// A proxy whose facet type, type name or release state cannot be resolved aborts
			// construction; nested elements are also built through FromProxy, so one such nested
			// proxy aborts the whole tree.
			if (!Properties.ReadFromProxy(proxy, token.Role, token.User, settings))
			{
				throw new InvalidOperationException();
			}
			if (settings.ResolveAttributes)
			{
				Attributes.AddRange(GetAttributes());
			}
			if (settings.ResolveRelated)
			{
				Related.AddRange(GetRelatedElements());
			}
			if (settings.ResolveChildren)
			{
				Children.AddRange(GetChildElements());
			}
			if (settings.ResolveContent)
			{
				Content.AddRange(GetContentElements());
			}
			if (settings.IncludeRootPath)
			{
				RootPath.AddRange(GetRootPath());
			}
		}

		/// <summary>
		/// Default settings have every flag false and every set null, so without settings only Id
		/// and Properties are filled.
		/// </summary>
		public static Element FromProxy(ContextToken token, ProxyBase proxy, ElementSettings settings = default(ElementSettings))
		{
			return new Element(token, proxy, settings);
		}

		/// <summary>
		/// Maps a selection value to the API name of its value type; a value not found among the
		/// method's value types is returned as given.
		/// </summary>
		private static string GetApiNameOfSelectionValue(IContext context, string value)
		{
			if (!context.Method.ValueTypes.TryGetValue(value, out var valueType))
			{
				return value;
			}
			return FrameworkServicesLocalizationUtility.GetApiName(valueType, context.Storage);
		}

		/// <summary>
		/// For a release-managed type with an element container type, an entity that is not the
		/// container reports the container's origin key; every other case uses the entity's own
		/// OriginKey.
		/// </summary>
		private static string GetId(ProxyBase proxy, ReleaseCycleBehaviourBase releaseBehaviour)
		{
			if (!releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var value))
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			if (!value.HasElementContainerType)
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			if (!value.IsElementContainer(proxy.PrimaryEntity))
			{
				return releaseBehaviour.GetElementContainerOriginKey(proxy.PrimaryEntity);
			}
			return proxy.PrimaryEntity.OriginKey;
		}

		/// <summary>
		/// Returns false when the proxy has no value in that culture, so the caller omits it;
		/// selection values are formatted to a string and then replaced by their value type's API
		/// name.
		/// </summary>
		private static bool TryCreateElementAttributeValue(ProxyBase proxy, IAttributeType attributeType, CultureInfo culture, out ElementAttributeValue elementAttributeValue)
		{
			elementAttributeValue = null;
			object attributeValue = proxy.GetAttributeValue(attributeType, culture);
			if (attributeValue == null)
			{
				return false;
			}
			AttributeDataType attributeDataType = attributeType.DataType;
			if (attributeDataType == AttributeDataType.SelectionValue)
			{
				attributeValue = GetApiNameOfSelectionValue(proxy.Context, $"{attributeValue}");
			}
			elementAttributeValue = new ElementAttributeValue
			{
				Lcid = culture.LCID,
				Value = attributeValue
			};
			return true;
		}

		/// <summary>
		/// Json.NET calls ShouldSerialize methods matched by property name; these keep empty lists
		/// out of the output.
		/// </summary>
		public bool ShouldSerializeAttributes()
		{
			return Attributes.Count > 0;
		}

		public bool ShouldSerializeChildren()
		{
			return Children.Count > 0;
		}

		public bool ShouldSerializeContent()
		{
			return Content.Count > 0;
		}

		public bool ShouldSerializeRelated()
		{
			return Related.Count > 0;
		}

		public bool ShouldSerializeRootPath()
		{
			return RootPath.Count > 0;
		}

		public void WriteToProxy(ContextToken token, ProxyBase proxy)
		{
			// Writes use the FullData facet view with filters extended for the target proxy;
			// properties go first, then attributes and relations resolved against that view's API
			// properties.
			token = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateFacetViewContextToken(token, "FullData"), proxy);
			Properties.WriteToProxy(token, proxy);
			IDictionary<string, FacetViewProperty> apiProperties = token.FacetView.DataSource.GetApiProperties(token);
			WriteAttributesToProxy(token, apiProperties, proxy);
			WriteRelationsToProxy(token, apiProperties, proxy);
		}

		private ElementAttribute CreateAttribute(HashSet<CultureInfo> cultures, ApiProperty apiProperty)
		{
			List<ElementAttributeValue> list = new List<ElementAttributeValue>();
			IAttributeType attributeType = apiProperty.AttributeType;
			// An invariant-culture attribute yields one value with the invariant LCID; if it has
			// no invariant value, the loop below still tries each selected culture.
			if (apiProperty.AttributeType.IsInvariantCulture && TryCreateElementAttributeValue(_proxy, attributeType, CultureInfo.InvariantCulture, out var elementAttributeValue))
			{
				list.Add(elementAttributeValue);
			}
			else
			{
				foreach (CultureInfo culture in cultures)
				{
					if (TryCreateElementAttributeValue(_proxy, attributeType, culture, out var elementAttributeValue2))
					{
						list.Add(elementAttributeValue2);
					}
				}
			}
			if (!list.IsEmpty())
			{
				return new ElementAttribute(apiProperty, list);
			}
			// Null tells GetAttributes to skip attributes that have no value in any tried culture.
			return null;
		}

		private IEnumerable<ElementAttribute> GetAttributes()
		{
			List<ElementAttribute> list = new List<ElementAttribute>();
			// Only properties backed by an attribute type, narrowed by Select when it is set;
			// Select matching ignores case, and results are sorted by ApiName.
			IOrderedEnumerable<ApiProperty> enumerable = from property in _expandedToken.ApiProperties.Values
				where property.AttributeType != null && (_settings.Select == null || _settings.Select.Contains(property.ApiName, StringComparer.OrdinalIgnoreCase))
				orderby property.ApiName
				select property;
			// Null or empty Lcids keep every data culture; otherwise LCIDs that are not data
			// cultures are ignored. Example: data cultures 1033 and 1031 with Lcids {1031, 1036}
			// give only 1031.
			HashSet<CultureInfo> cultures = ((!(_settings.Lcids?.Any() ?? false)) ? _expandedToken.Context.DataCultures : _expandedToken.Context.DataCultures.Where((CultureInfo c) => _settings.Lcids.Contains(c.LCID)).ToHashSet());
			foreach (ApiProperty item in enumerable)
			{
				ElementAttribute elementAttribute = CreateAttribute(cultures, item);
				if (elementAttribute != null)
				{
					list.Add(elementAttribute);
				}
			}
			return list;
		}

		private IEnumerable<Element> GetChildElements()
		{
			// Flat data sources have no children; each child gets default settings and so holds
			// just Id and Properties.
			if (!_token.FacetView.DataSource.IsHierarchical)
			{
				return Enumerable.Empty<Element>();
			}
			return from p in _token.FacetView.DataSource.GetProxies(_expandedToken, _proxy)
				select FromProxy(_token, p);
		}

		private IEnumerable<Element> GetContentElements()
		{
			// Content elements only add the creation id to their properties, with no attributes or
			// deeper nesting.
			return from p in _token.FacetView.DataSource.GetContentProxies(_expandedToken, _proxy)
				select FromProxy(_token, p, new ElementSettings
				{
					ResolveCreationId = true
				});
		}

		private IEnumerable<ElementRelated> GetRelatedElements()
		{
			List<ElementRelated> list = new List<ElementRelated>();
			IOrderedEnumerable<ApiProperty> enumerable = from property in _expandedToken.ApiProperties.Values
				where property.RelatedContext != null && (_settings.Select == null || _settings.Select.Contains(property.ApiName, StringComparer.OrdinalIgnoreCase))
				orderby property.ApiName
				select property;
			// Related elements inherit only Lcids; Select, Expand and the other flags stay unset,
			// so they never nest further.
			ElementSettings settings = new ElementSettings
			{
				Lcids = _settings.Lcids,
				ResolveAttributes = false
			};
			foreach (ApiProperty item in enumerable)
			{
				ref ElementSettings reference = ref settings;
				bool resolveAttributes;
				// The _all entry expands every related property; otherwise only ApiNames listed in
				// Expand get attributes. Example: Expand {"owner"} gives owner elements their
				// attributes, while other related elements keep only Id and Properties.
				if (!(_settings.Expand?.Contains("_all") ?? false))
				{
					HashSet<string> expand = _settings.Expand;
					resolveAttributes = expand != null && expand.Contains(item.ApiName);
				}
				else
				{
					resolveAttributes = true;
				}
				reference.ResolveAttributes = resolveAttributes;
				// The query is deferred and captures the settings variable, so it sees the
				// ResolveAttributes value set just above; both Any and ToArray enumerate it.
				IEnumerable<Element> relatedElements = from p in item.RelatedContext.Get(_expandedToken, _proxy)
					select FromProxy(_token, p, settings);
				// Related properties without any target are left out.
				if (relatedElements.Any())
				{
					list.Add(new ElementRelated(item.ApiName, relatedElements.ToArray()));
				}
			}
			return list;
		}

		private IEnumerable<Element> GetRootPath()
		{
			if (!_token.FacetView.DataSource.IsHierarchical)
			{
				return Enumerable.Empty<Element>();
			}
			// The first entry of the data source's root path is dropped; the rest become elements
			// with default settings.
			return from p in _token.FacetView.DataSource.GetRootPath(_expandedToken, _proxy).Skip(1)
				select FromProxy(_token, p);
		}

		private void WriteAttributesToProxy(ContextToken token, IDictionary<string, FacetViewProperty> apiProperties, ProxyBase proxy)
		{
			// Maps each LCID used in the incoming values to its culture, keeping only the
			// context's data cultures; CultureInfo.GetCultureInfo throws for an LCID that matches
			// no culture.
			Dictionary<int, CultureInfo> culturesByLcid = (from x in (from x in Attributes.SelectMany((ElementAttribute x) => x.Values)
					select CultureInfo.GetCultureInfo(x.Lcid)).Distinct()
				where token.Context.DataCultures.Contains(x)
				select x).ToDictionary((CultureInfo x) => x.LCID);
			foreach (ElementAttribute attribute in Attributes)
			{
				// Keys that the FullData view does not expose are ignored.
				if (!apiProperties.TryGetValue(attribute.Key, out var property))
				{
					continue;
				}
				foreach (ElementAttributeValue attributeValue in attribute.Values)
				{
					if (!property.IsAttribute(token.Context, out var attributeType))
					{
						continue;
					}
					CultureInfo culture = null;
					// Invariant attributes take every value in the invariant culture whatever its
					// Lcid; others skip values whose Lcid is not a data culture, such as 1036 when
					// only 1033 and 1031 are data cultures.
					if (attributeType.IsInvariantCulture)
					{
						culture = CultureInfo.InvariantCulture;
					}
					else if (!culturesByLcid.TryGetValue(attributeValue.Lcid, out culture))
					{
						continue;
					}
					proxy.SetAttributeValue(property.GroupItem.Key, culture, attributeValue.Value);
				}
			}
		}

		private void WriteRelationsToProxy(ContextToken token, IDictionary<string, FacetViewProperty> apiProperties, ProxyBase proxy)
		{
			foreach (ElementRelated item in Related)
			{
				// Relations are never changed here: a related entry whose key resolves to a
				// related context only logs a warning.
				if (apiProperties.TryGetValue(item.Key, out var value) && value.GroupItem is RelatedContextBase && value.Getter(proxy, token) is RelatedContext relatedContext)
				{
					LoggingUtility.LogWarning(proxy.EventLog, 0, "Changing relation {relation} by using the Data API is currently not supported!", new object[1] { relatedContext.Key });
				}
			}
		}
	}
}
