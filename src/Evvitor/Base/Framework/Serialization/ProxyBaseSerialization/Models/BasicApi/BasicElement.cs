/*
 * Builds a serializable snapshot of one proxy. The snapshot has fixed header fields read straight
 * from the proxy and its primary entity, followed by the facet view's API properties split into
 * attribute values and single-valued relations. The base class supplies Id and Name. A context
 * token extended with the proxy is created once and passed to every property getter, so all
 * attributes and relations are evaluated for this proxy. JsonProperty orders put the header fields
 * first, then Attributes (30) and Relations (40).
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi
{
    public class BasicElement: BasicElementReference
    {
        /// <summary>
        /// The proxy must not be null, since both this constructor and the base constructor
        /// dereference it. The culture is applied only to the description lookup.
        /// </summary>
        public BasicElement(ContextToken token, ProxyBase proxy, System.Globalization.CultureInfo culture) : base(proxy)
        {
            Description = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_DESC", culture);
            UniqueIdentifier = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_UNIQUE_ID");
            Identifier = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_ID");
            // FromProxy yields null when a getter returns no proxy, so each reference here can
            // serialize as null.
            Stereotype = FromProxy(proxy.GetStereoType());

            CreatedBy = FromProxy(proxy.GetCreatedBy());
            CreatedOn = StorageUtility.GetAttributeValue<DateTime>(proxy.PrimaryEntity, "ATX_CRT_ON");
            ChangedBy = FromProxy(proxy.GetChangedBy());
            ChangedOn = StorageUtility.GetAttributeValue<DateTime>(proxy.PrimaryEntity, "ATX_CHNG_ON");

            Responsible = FromProxy(proxy.GetResponsible());
            Author = FromProxy(proxy.GetAuthor());
            // Type resolves against proxy.Context, while State resolves against token.Context.
            // Both are null whenever FromType finds no API name for the type.
            Type = BasicTypeRef.FromType(
                proxy.Context,
                proxy?.ElementType);
            State = BasicTypeRef.FromType(
                token.Context,
                token.Context.Behaviours.ReleaseBehaviour.GetCurrentStateType(proxy.PrimaryEntity));


            // This token's context and facet view drive every property lookup and getter call
            // below.
            ContextToken proxyToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy, Array.Empty<string>());
            // This is a deferred LINQ query, so it is enumerated once for Attributes and again for
            // Relations. IsAttribute and IsRelatedContext therefore run on each pass.
            var apiProperties = proxyToken.FacetView.DataSource.GetApiProperties(proxyToken)
                .Select(x =>
                    new
                    {
                        ApiName = x.Key,
                        Property = x.Value,
                        AttributeType = x.Value.IsAttribute(proxyToken.Context, out var attribute) ? attribute : null,
                        RelatedContext = x.Value.IsRelatedContext(proxyToken.Context, out var relatedContext) ? relatedContext : null
                    }
                );

            // Names in _standardAttributes are skipped, and several of them match the dedicated
            // properties above. Any property whose converted value is null is dropped rather than
            // written as null.
            Attributes = apiProperties
                .Where(x => x.AttributeType != null && !_standardAttributes.Contains(x.ApiName))
                .Select(x =>
                    new
                    {
                        Key = x,
                        Value = GetAttributeValue(proxyToken, proxy, x.AttributeType, x.Property)
                    }
                )
                .Where(x => x.Value != null)
                .ToDictionary(x => x.Key.ApiName, x => x.Value);

            // Only relations with MaxOccurrence exactly 1 are kept; a relation allowing 2 is
            // skipped even if it holds one item. The getter result must be a RelatedContext with a
            // non-empty ItemsSource, and its first item becomes the reference.
            Relations = apiProperties
                .Where(x => x.RelatedContext != null && x.RelatedContext.MaxOccurrence == 1 && !_standardRelations.Contains(x.ApiName))
                .Select(x =>
                    new
                    {
                        Key = x,
                        Value = x.Property.Getter?.Invoke(proxy, proxyToken)
                    }
                )
                .Select(x =>
                    new
                    {
                        Key = x.Key,
                        Value = x.Value is RelatedContext context && context.ItemsSource.IsNotEmpty() ? FromProxy(context.ItemsSource.First().Proxy) : null
                    }
                ).Where(x => x.Value != null)
                .ToDictionary(x => x.Key.ApiName, x => x.Value);
        }

        /// <summary>
        /// Values may be a BasicTypeRef, a BasicCombinedValue, a sequence from a multi-selection,
        /// or the raw getter value.
        /// </summary>
        [JsonProperty(Order = 30)]
        public IDictionary<string, object> Attributes { get; set; }

        [JsonProperty(Order = 25)]
        public BasicElementReference Author { get; set; }

        [JsonProperty(Order = 15)]
        public BasicElementReference ChangedBy { get; set; }

        [JsonProperty(Order = 16)]
        public DateTime ChangedOn { get; set; }

        [JsonProperty(Order = 13)]
        public BasicElementReference CreatedBy { get; set; }

        [JsonProperty(Order = 14)]
        public DateTime CreatedOn { get; set; }

        [JsonProperty(Order = 20)]
        public string? Description { get; set; }

        [JsonProperty(Order = 21)]
        public string? Identifier { get; set; }

        [JsonProperty(Order = 40)]
        public Dictionary<string, BasicElementReference> Relations { get; set; }

        [JsonProperty(Order = 26)]
        public BasicElementReference? Responsible { get; set; }

        [JsonProperty(Order = 12)]
        public BasicTypeRef State { get; set; }

        [JsonProperty(Order = 11)]
        public BasicElementReference? Stereotype { get; set; }

        [JsonProperty(Order = 10)]
        public BasicTypeRef Type { get; set; }

        [JsonProperty(Order = 22)]
        public string? UniqueIdentifier { get; set; }

        /// <summary>
        /// Converts a property's raw getter value according to the attribute's data type. Returning
        /// null makes the caller omit the attribute.
        /// </summary>
        object GetAttributeValue(ContextToken proxyToken, ProxyBase proxy, Method.IAttributeType attributeType, FacetViewProperty property)
        {
            var value = property.Getter?.Invoke(proxy, proxyToken);

            switch (attributeType.DataType)
            {
                // A selection key missing from the entity's complete selectable values gives null.
                case Framework.Method.AttributeDataType.SelectionValue:
                    if (value is string selectionValue &&
                            attributeType.CompleteSelectableValues(proxy.PrimaryEntityType, proxy.PrimaryEntity)
                                .TryGetValue(selectionValue, out var item))
                    {
                        return BasicTypeRef.FromType(proxyToken.Context, item);
                    }
                    return null;
                case Framework.Method.AttributeDataType.CombinedValue:
                    if (value is Utilities.CombinedValue combinedValue)
                    {
                        // Example: FloatPart 0 with SelectionValuePart null counts as empty and
                        // yields null, but FloatPart 2.5 alone is returned.
                        if (combinedValue.FloatPart != 0 || combinedValue.SelectionValuePart != null)
                        {
                            return new BasicCombinedValue(proxyToken.Context, combinedValue);
                        }

                        return null;
                    }
                    return null;
                case Framework.Method.AttributeDataType.MultiSelectionValue:
                    if (value is string[] selectionValues)
                    {
                        // CompleteSelectableValues is called once per selected string. Strings it
                        // cannot resolve map to null before ExcludeNullValues is applied.
                        return selectionValues
                            .Select(x => attributeType.CompleteSelectableValues(proxy.PrimaryEntityType, proxy.PrimaryEntity).TryGetValue(x, out var sel)
                                ? BasicTypeRef.FromType(proxyToken.Context, sel)
                                : null)
                            .ExcludeNullValues();
                    }
                    return null;
                default:
                    // Other data types pass through unchanged, and a null getter result is later
                    // dropped.
                    return value;
            }
        }
        /// <summary>
        /// These sets use the default case-sensitive string comparer, so "createdOn" is excluded
        /// while "CreatedOn" would not be.
        /// </summary>
        static readonly HashSet<string> _standardAttributes = new HashSet<string>() { "name", "description", "uniqueid", "id", "state1", "stereotype", "createdOn", "changedOn" };
        /// <summary>
        /// These relation names are never added to Relations; author, createdBy and changedBy
        /// already have dedicated properties.
        /// </summary>
        static readonly HashSet<string> _standardRelations = new HashSet<string>() { "owner", "author", "createdBy", "changedBy" };
    }
}
