/*
 * Adds or updates entries in the configuration held by a context: property collection entries,
 * custom attribute types and their references on entity types, item types, element types,
 * selection values, view groups, connections and search index attributes. Most creators follow the
 * same steps. They build a key from a fixed prefix and the suffix, reuse the object found under
 * that key or make a new one, and append it to the ordered list only when the keyed lookup lacks
 * it. They then call AfterSerialization, AfterDeserialization or Initialize on the owning object
 * and write localized texts through GetStrings and TryAddString. The read-side helpers take
 * approval counts, include-participant flags and release-relevant attributes from release cycle
 * settings. Hide and Show add or remove a fixed filter key in a filter set, and
 * RegisterCustomizationServices registers the named customization classes with the service
 * locator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using TypeRef = Evvitor.Base.Framework.Configuration.TypeRef;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public static class CustomizationUtility
    {
        /// <summary>
        /// Filter key that Hide adds and Show removes when editorkey is false; both methods use
        /// this one constant so they always match the same key.
        /// </summary>
        private const string HIDDEN_FILTER = "HIDDEN-F88A8633-5AB9-45A4-82A7-108D4CBCF065";

        /// <summary>
        /// Sets a key/value pair in the context's property collection. An entry found through the
        /// Properties lookup has its Value overwritten in place and keeps its position; otherwise a
        /// new Property is appended to OrderedProperties. Nothing changes when the context or its
        /// collection is missing or when key or value is null, empty or whitespace, so a value
        /// can't be cleared through this method.
        /// </summary>
        public static void AddOrUpdatePropertyCollectionEntry(this IConfigCustomization cc, Services.ContextService.IContext context, string key, string value)
        {
            if (context == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            if (context.Properties == null)
            {
                return;
            }
            if (context.Properties.Properties.TryGetValue(key, out var item))
            {
                item.Value = value;
            }
            else
            {
                context.Properties.OrderedProperties.Add(new FrameworkServices.Configuration.PropertyCollection.Property
                {
                    Key = key,
                    Value = value
                });
            }
        }

        /// <summary>
        /// Finds or creates the attribute type keyed ATX_CUSTOM_ plus the suffix upper-cased with
        /// the current culture. For example, suffix "risk" gives ATX_CUSTOM_RISK. The method then
        /// applies the optional limits, registers the type on the method and writes its texts.
        /// Culture flag and data type are set only on a new type, so an existing type keeps its
        /// own. Any maximum length or limit that is passed overwrites the stored value.
        /// </summary>
        public static AttributeType CreateAttribute(this IConfigCustomization cc, Services.ContextService.IContext context, string typeSuffix, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, IDictionary<CultureInfo, string> tooltips = null, IDictionary<CultureInfo, string> shortKeys = null,
            bool isInvariantCulture = false, AttributeDataType dataType = AttributeDataType.SingleLineText,
            int? maximumTextLength = null, int? lowerLimit = null, int? upperLimit = null, string apiName = null)
        {
            var attributeTypeKey = $"ATX_CUSTOM_{typeSuffix.ToUpper()}";
            var method = context.Method as FrameworkServices.Configuration.Method.Method;
            AttributeType attributeType;
            // An existing entry is reused only when it is the concrete AttributeType; any other
            // object under the key leads to a new AttributeType being built.
            if (method.AttributeTypes.TryGetValue(attributeTypeKey, out var v) && v is AttributeType aux)
            {
                attributeType = aux;
            }
            else
            {
                attributeType = new AttributeType
                {
                    Name = attributeTypeKey,
                    IsInvariantCulture = isInvariantCulture,
                    DataType = dataType
                };
            }

            // A null argument leaves the setting as it is; a given value replaces what an existing
            // type had.
            if (maximumTextLength != null)
            {
                attributeType.MaximumTextLength = maximumTextLength.Value;
            }

            if (lowerLimit != null)
            {
                attributeType.LowerLimit = lowerLimit.Value;
            }

            if (upperLimit != null)
            {
                attributeType.UpperLimit = upperLimit.Value;
            }

            // Appended only when the key isn't registered yet, so a reused type keeps its place in
            // the ordered list.
            if (!method.AttributeTypes.ContainsKey(attributeTypeKey))
            {
                method.OrderedAttributeTypes.Add(attributeType);
            }
            // Runs for new and reused types alike, after every setting above has been applied.
            attributeType.AfterSerialization(method);

            // Texts go under "AttributeType." plus the key, e.g. AttributeType.ATX_CUSTOM_RISK.
            // The description, tooltip, short key and API name get their suffixes in
            // TryAddTextKeysAndStrings.
            TryAddTextKeysAndStrings(context, $"AttributeType.{attributeTypeKey}", names, descriptions, tooltips, shortKeys, apiName);

            return attributeType;
        }

        /// <summary>
        /// Attaches an existing custom attribute type to an entity type by adding an
        /// AttributeTypeRef with the same key, or reuses the ref already there. Returns null with
        /// no changes in any of these cases: the method isn't the concrete Method type, the
        /// attribute type is missing or not a concrete AttributeType, the entity type string is
        /// blank, or MethodHelper can't resolve it to an EntityType. CreateAttribute therefore has
        /// to run first for the same suffix.
        /// </summary>
        public static AttributeTypeRef CreateAttributeTypeReference(this IConfigCustomization cc, Services.ContextService.IContext context, string entityTypeString, string typeSuffix, string defaultValue = null, string valueProvider = null)
        {
            var attributeTypeKey = $"ATX_CUSTOM_{typeSuffix.ToUpper()}";
            var method = context.Method as FrameworkServices.Configuration.Method.Method;
            if (method == null
                || !method.AttributeTypes.TryGetValue(attributeTypeKey, out var v)
                || v is not AttributeType
                || string.IsNullOrWhiteSpace(entityTypeString)
                || !MethodHelper.TryFindEntityType(method, entityTypeString, out var et)
                || et is not EntityType eEt)
            {
                return null;
            }

            // An existing ref is reused, so repeated calls only update the generator and provider
            // settings below.
            if (!eEt.AttributeTypeRefs.TryGetValue(attributeTypeKey, out var atr))
            {
                atr = new AttributeTypeRef
                {
                    Key = attributeTypeKey
                };
                eEt.LocalOrderedAttributeTypes.Add(atr);
            }
            // A blank default value or provider leaves the current setting; a given one replaces
            // any earlier generator or provider definition.
            if (!string.IsNullOrWhiteSpace(defaultValue))
            {
                atr.ValueGenerator = new DefaultValueGenerator { Value = defaultValue };
            }
            if (!string.IsNullOrWhiteSpace(valueProvider))
            {
                atr.ValueProviderDefinition = new AttributeValueProviderDefinition { Implementation = valueProvider };
            }
            // Called on every successful path, including when the ref already existed and was only
            // updated.
            eEt.AfterSerialization(method);
            return atr;
        }

        /// <summary>
        /// Adds a source-to-target Connection to the item type named by connectionType and skips
        /// the add when one with the same source and target keys exists. Throws
        /// InvalidOperationException when the entry under connectionType is not a concrete
        /// ItemType. The cast at the end requires context.Method to be the concrete Method type.
        /// </summary>
        public static void CreateCxnConnection(this IConfigCustomization cc, Services.ContextService.IContext context, ItemType source, ItemType target, string connectionType)
        {
            if (context.Method.ItemTypes[connectionType] is not ItemType changeCircumstanceEdge)
            {
                throw new InvalidOperationException();
            }

            // The duplicate check compares keys in direction, so A to B and B to A count as
            // different connections.
            if (changeCircumstanceEdge.OrderedConnections.Any(c => c.SourceKey == source.Key && c.TargetKey == target.Key))
            {
                return;
            }

            changeCircumstanceEdge.OrderedConnections.Add(new Connection
            {
                SourceKey = source.Key,
                TargetKey = target.Key
            });
            changeCircumstanceEdge.AfterSerialization((FrameworkServices.Configuration.Method.Method)context.Method);
        }

        /// <summary>
        /// Creates or updates the group definition, then places a GroupRef with the same key and
        /// filters in the Detail content of the Detail view, and returns the definition. The
        /// definition is registered first, so it is already in the view's GroupDefinitions that
        /// CreateGroupRef passes to AfterDeserialization.
        /// </summary>
        public static GroupDefinition CreateDetailContentGroupDefinition(this IConfigCustomization cc, Services.ContextService.IContext context, string key, bool collapsed, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, params Filter[] filters)
        {
            var groupDefinition = CreateGroupDefinition(cc, context, key, collapsed, names, descriptions, filters);
            var p = CreateGroupRef(cc, context, key, context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"], collapsed, filters);
            return groupDefinition;
        }

        /// <summary>
        /// Finds or creates the element type "Custom" plus the suffix, keeping the suffix's case.
        /// It then adds the primary mapping and any secondary mapping whose entity type string
        /// isn't mapped yet, writes names and descriptions under "ElementType." plus the name,
        /// attaches the type to the facet and reinitializes the rule set for that facet. A new
        /// element type starts with CanCopy true; a reused one keeps its settings.
        /// </summary>
        public static ElementType CreateElementType(this IConfigCustomization cc, Services.ContextService.IContext context, string typeSuffix, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, string primaryMappingEntityType, ElementMappingType primaryElementMappingType, FacetType facetType, string apiName = null, params Tuple<string, ElementMappingType>[] secondaryMappings)
        {
            var elementTypeName = $"Custom{typeSuffix}";
            if (!context.RuleSet.ElementTypes.TryGetValue(elementTypeName, out var elementType))
            {
                elementType = new ElementType
                {
                    Name = elementTypeName,
                    CanCopy = true
                };
            }

            // Mappings are keyed by entity type string; a null string is stored as an empty one in
            // the new mapping.
            if (!elementType.Mappings.ContainsKey(primaryMappingEntityType))
            {
                elementType.OrderedMappings.Add(new ElementMapping
                {
                    EntityTypeString = primaryMappingEntityType ?? "",
                    Type = primaryElementMappingType
                });
            }
            // Each tuple holds an entity type string and then a mapping type. An existing mapping
            // for that string is left unchanged, not retyped.
            foreach (var secondaryMapping in secondaryMappings)
            {
                if (!elementType.Mappings.ContainsKey(secondaryMapping.Item1))
                {
                    elementType.OrderedMappings.Add(new ElementMapping
                    {
                        EntityTypeString = secondaryMapping.Item1 ?? "",
                        Type = secondaryMapping.Item2
                    });
                }
            }

            // Cultures for which GetStrings returns null are skipped; names and descriptions are
            // written on every call, even for a reused element type.
            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ElementType.{elementTypeName}", kvp.Value);
                }
            }

            foreach (var kvp in descriptions)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ElementType.{elementTypeName}.{CultureVariant.Description}", kvp.Value);
                }
            }

            // The type is added to the facet by name only when absent, while Initialize runs on
            // the facet on every call, after mappings and facet membership are settled.
            if (!facetType.ElementTypes.ContainsKey(elementType.Name))
            {
                facetType.OrderedElementTypes.Add(elementType);
            }

            context.RuleSet.Initialize(facetType);

            // The API name is stored only in the invariant culture's string collection, under the
            // ApiName suffix.
            if (!string.IsNullOrWhiteSpace(apiName))
            {
                var c = context.GetStrings(CultureInfo.InvariantCulture);
                c?.TryAddString($"ElementType.{elementTypeName}.{CultureVariant.ApiName}", apiName);
            }

            return elementType;
        }

        /// <summary>
        /// Finds or creates the view group definition under key, merges the given filters into its
        /// set, registers it and writes names and descriptions under "Views.Group." plus the key.
        /// Collapsed is set only on a new definition. The filter set uses TypeRefComparer, so the
        /// comparer decides which filters count as equal.
        /// </summary>
        public static GroupDefinition CreateGroupDefinition(this IConfigCustomization cc, Services.ContextService.IContext context, string key, bool collapsed, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, params Filter[] filters)
        {
            var views = context.Views;
            if (!views.GroupDefinitions.TryGetValue(key, out var groupDefinition))
            {
                groupDefinition = new GroupDefinition
                {
                    Key = key,
                    Collapsed = collapsed,
                    Filters = new HashSet<Filter>(filters.CheckNull(), new TypeRefComparer())
                };
            }
            // For a new definition this re-adds the constructor's filters, which the set ignores;
            // for an existing one it grows the set with any new filters.
            groupDefinition.Filters.UnionWith(filters);
            if (!views.GroupDefinitions.ContainsKey(groupDefinition.Key))
            {
                views.OrderedGroupDefinitions.Add(groupDefinition);
            }

            // Texts are written for every culture given, even when the definition already existed.
            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"Views.Group.{key}", kvp.Value);
                }
            }

            foreach (var kvp in descriptions)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"Views.Group.{key}.Description", kvp.Value);
                }
            }

            return groupDefinition;
        }

        /// <summary>
        /// Adds a GroupRef under key to the content definition or merges the filters into the
        /// existing one. Only a new ref gets Collapsed and triggers AfterDeserialization with the
        /// view's group definitions. CreateDetailContentGroupDefinition creates the definition
        /// before calling this.
        /// </summary>
        public static GroupRef CreateGroupRef(this IConfigCustomization cc, Services.ContextService.IContext context, string key, ContentDefinition contentDefinition, bool collapsed, params Filter[] filters)
        {
            if (!contentDefinition.GroupRefs.TryGetValue(key, out var groupRef))
            {
                groupRef = new GroupRef
                {
                    Key = key,
                    Collapsed = collapsed,
                    Filters = new HashSet<Filter>(filters.CheckNull(), new TypeRefComparer())
                };
                contentDefinition.OrderedGroups.Add(groupRef);
                contentDefinition.AfterDeserialization(context.Views.GroupDefinitions);
            }
            else
            {
                // An existing ref keeps its Collapsed value; only its filter set grows.
                groupRef.Filters.UnionWith(filters);
            }

            return groupRef;
        }

        /// <summary>
        /// Finds or creates item type OTX_CUSTOM_ plus the suffix upper-cased with the invariant
        /// culture, e.g. "task" gives OTX_CUSTOM_TASK, and registers it on the method. Without a
        /// base type it gets the standard ID, name, description and created/changed attributes;
        /// with one, only BaseType is set. Extra attribute keys are then added once each and texts
        /// are written under "ItemType." plus the key. The type can also be added as a filter to
        /// three Detail view groups, and the method's AfterDeserialization runs last.
        /// </summary>
        public static ItemType CreateItemType(this IConfigCustomization cc, Services.ContextService.IContext context, string typeSuffix, string baseType, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, bool addToFacetViewLinksInDetailView, bool addToNameInDetailView, bool addToDescInDetailView, params string[] additionalAttributes)
        {
            ItemType itemType;

            var method = context.Method as FrameworkServices.Configuration.Method.Method;

            // Invariant upper-casing is used here, while the attribute, element and selection
            // value creators use the current culture's ToUpper; the two can give different keys
            // for some letters.
            var key = $"OTX_CUSTOM_{typeSuffix.ToUpperInvariant()}";

            if (method.ItemTypes.TryGetValue(key, out var v) && v is ItemType aux)
            {
                itemType = aux;
            }
            else
            {
                // A new item type defaults to OBJ kind; a reused one keeps its kind.
                itemType = new ItemType
                {
                    Name = key,
                    DefaultKind = ItemKind.OBJ
                };
            }

            // Standard attributes are added only when there is no base type. Each is checked by
            // key, so a reused type doesn't get duplicates.
            if (string.IsNullOrWhiteSpace(baseType))
            {
                if (!itemType.AttributeTypeRefs.ContainsKey("AT_ID"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "AT_ID", Kind = KindType.Informative, CopyMode = AttributeCopyMode.CopyOnlyInOtherStorage });
                }

                if (!itemType.AttributeTypeRefs.ContainsKey("AT_NAME"))
                {
                    // AT_NAME is flagged as the Name kind, while AT_DESC gets no kind or
                    // generator.
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "AT_NAME", Kind = KindType.Name });
                }
                if (!itemType.AttributeTypeRefs.ContainsKey("AT_DESC"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "AT_DESC" });
                }

                // Created values are generated on creation; changed values also refresh on each change.
                if (!itemType.AttributeTypeRefs.ContainsKey("ATX_CRT_ON"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "ATX_CRT_ON", Kind = KindType.Informative, ValueGenerator = new SystemValueGenerator { OnChange = false, OnCreate = true, Type = SystemValueGeneratorType.CurrentDateTime } });
                }

                if (!itemType.AttributeTypeRefs.ContainsKey("AT_CRT_BY"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "AT_CRT_BY", Kind = KindType.Informative, ValueGenerator = new SystemValueGenerator { OnChange = false, OnCreate = true, Type = SystemValueGeneratorType.CurrentUser } });
                }

                if (!itemType.AttributeTypeRefs.ContainsKey("ATX_CHNG_ON"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "ATX_CHNG_ON", Kind = KindType.Informative, ValueGenerator = new SystemValueGenerator { OnChange = true, OnCreate = true, Type = SystemValueGeneratorType.CurrentDateTime } });
                }

                if (!itemType.AttributeTypeRefs.ContainsKey("AT_CHNG_BY"))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = "AT_CHNG_BY", Kind = KindType.Informative, ValueGenerator = new SystemValueGenerator() { OnChange = true, OnCreate = true, Type = SystemValueGeneratorType.CurrentUser } });
                }
            }
            else
            {
                // With a base type none of the standard attributes are added here, and a reused
                // type's BaseType is overwritten.
                itemType.BaseType = baseType;
            }

            // Extra keys are added as plain refs without kind or generator, skipping keys already
            // present, including the standard ones above.
            foreach (var additionalAttribute in additionalAttributes)
            {
                if (!itemType.AttributeTypeRefs.ContainsKey(additionalAttribute))
                {
                    itemType.OrderedAttributeTypes.Add(new AttributeTypeRef { Key = additionalAttribute });
                }
            }

            // Appended only when not yet registered; AfterSerialization then runs for new and
            // reused types alike.
            if (!method.ItemTypes.ContainsKey(itemType.Key))
            {
                method.OrderedItemTypes.Add(itemType);
            }
            itemType.AfterSerialization(method);

            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ItemType.{key}", kvp.Value);
                }
            }

            foreach (var kvp in descriptions)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ItemType.{key}.Description", kvp.Value);
                }
            }

            // The Detail view's Detail content is looked up by indexers on every call, whether or
            // not any of the three flags is set.
            var detailContentDefinition = context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"];
            if (addToFacetViewLinksInDetailView)
            {
                // The FirstOrDefault result is used directly, so each flagged group
                // (FacetViewLinks, Name, Description) must exist in that content.
                var groupRef = detailContentDefinition.OrderedGroups.FirstOrDefault(g => g.Key == "FacetViewLinks");
                // A filter keyed by the item type name with Any mode is added once; an existing
                // filter with that key is left as it is, whatever its mode.
                if (!groupRef.Filters.Any(f => f.Key == itemType.Name))
                {
                    groupRef.Filters.Add(new Filter
                    {
                        Key = itemType.Name,
                        Mode = FilterMode.Any
                    });
                }
            }

            if (addToNameInDetailView)
            {
                var groupRef = detailContentDefinition.OrderedGroups.FirstOrDefault(g => g.Key == "Name");
                if (!groupRef.Filters.Any(f => f.Key == itemType.Name))
                {
                    groupRef.Filters.Add(new Filter
                    {
                        Key = itemType.Name,
                        Mode = FilterMode.Any
                    });
                }
            }

            if (addToDescInDetailView)
            {
                var groupRef = detailContentDefinition.OrderedGroups.FirstOrDefault(g => g.Key == "Description");
                if (!groupRef.Filters.Any(f => f.Key == itemType.Name))
                {
                    groupRef.Filters.Add(new Filter
                    {
                        Key = itemType.Name,
                        Mode = FilterMode.Any
                    });
                }
            }

            // Runs last, after the item type, its texts and the view filters are all in place.
            method.AfterDeserialization();


            return itemType;
        }

        /// <summary>
        /// Adds attributeType to the search index attributes when absent. Its short key is the
        /// count of ATX_CUSTOM_-prefixed index attributes already present. At most ten such entries
        /// are added: with 0 to 9 present, the new one gets short key "0" to "9", and at 10 or more
        /// the call does nothing. A missing context or search config and a blank attribute type are
        /// ignored.
        /// </summary>
        public static void CreateSearchConfigEntry(this IConfigCustomization cc, Services.ContextService.IContext context, string attributeType)
        {
            if (context == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(attributeType))
            {
                return;
            }
            var config = context.Configuration.Search;
            if (config == null)
            {
                return;
            }
            if (!config.IndexAttributes.ContainsKey(attributeType))
            {
                // Ordinal prefix match. For example, with ATX_CUSTOM_A and ATX_CUSTOM_B indexed,
                // customCount is 2 and the new entry gets ShortKey "2".
                var customCount = config.IndexAttributes.Count(a => a.Key.StartsWith("ATX_CUSTOM_", StringComparison.Ordinal));
                if (customCount < 10)
                {
                    config.OrderedIndexAttributes.Add(new FrameworkServices.Configuration.Search.IndexAttribute
                    {
                        Key = attributeType,
                        ShortKey = $"{customCount}"
                    });
                }
            }
        }

        /// <summary>
        /// Finds or creates the selectable value AVTX_CUSTOM_ plus the upper-cased suffix and
        /// writes its names and descriptions under "ValueType." plus that name. A given API name is
        /// stored in the invariant culture, followed by a call to UpdateApiNames. Returns the value
        /// name, or null when context.Method isn't the concrete Method type. The value is not
        /// linked to any attribute type; the overload taking attributeTypeString does that.
        /// </summary>
        public static string CreateSelectionValue(this IConfigCustomization cc, Services.ContextService.IContext context, string typeSuffix, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, string apiName = null)
        {
            var elementTypeName = $"AVTX_CUSTOM_{typeSuffix.ToUpper()}";

            var method = context.Method as FrameworkServices.Configuration.Method.Method;
            if (method == null)
            {
                return null;
            }

            // A new value is cast back to SelectableValue for the ordered list; an existing entry
            // under the name is left as it is.
            if (!method.ValueTypes.TryGetValue(elementTypeName, out var v))
            {
                v = new SelectableValue
                {
                    Name = elementTypeName
                };
                method.OrderedValueTypes.Add((SelectableValue)v);
            }

            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ValueType.{elementTypeName}", kvp.Value);
                }
            }

            foreach (var kvp in descriptions)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ValueType.{elementTypeName}.{CultureVariant.Description}", kvp.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(apiName))
            {
                var c = context.GetStrings(CultureInfo.InvariantCulture);
                c?.TryAddString($"ValueType.{elementTypeName}.{CultureVariant.ApiName}", apiName);
                method.UpdateApiNames();
            }

            return elementTypeName;
        }

        /// <summary>
        /// Works like the other overload but first requires attributeTypeString to name a concrete
        /// AttributeType whose data type is selection or multi-selection value. It then adds the
        /// value's TypeRef to that attribute type's Values. Returns null with no changes when any
        /// check fails.
        /// </summary>
        public static string CreateSelectionValue(this IConfigCustomization cc, Services.ContextService.IContext context, string attributeTypeString, string typeSuffix, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions, string apiName = null)
        {
            var selectionValueName = $"AVTX_CUSTOM_{typeSuffix.ToUpper()}";

            var method = context.Method as FrameworkServices.Configuration.Method.Method;
            // Checks run left to right; a non-selection attribute type yields null even when the
            // selectable value already exists.
            if (method == null || !method.AttributeTypes.TryGetValue(attributeTypeString, out var attributeType)
              || !attributeType.DataType.In(AttributeDataType.SelectionValue, AttributeDataType.MultiSelectionValue) || attributeType is not AttributeType agg)
            {
                return null;
            }

            if (!method.ValueTypes.TryGetValue(selectionValueName, out var v))
            {
                v = new SelectableValue
                {
                    Name = selectionValueName
                };
                method.OrderedValueTypes.Add((SelectableValue)v);
            }

            // A fresh TypeRef is built on each call, so the Contains check depends on how Values
            // compares TypeRef instances.
            var typeRef = new TypeRef
            {
                Key = selectionValueName
            };
            if (!agg.Values.Contains(typeRef))
            {
                agg.Values.Add(typeRef);
            }
            // Runs on every successful call, whether or not the value was already listed.
            agg.AfterSerialization(method);

            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ValueType.{selectionValueName}", kvp.Value);
                }
            }

            foreach (var kvp in descriptions)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"ValueType.{selectionValueName}.{CultureVariant.Description}", kvp.Value);
                }
            }

            if (!string.IsNullOrWhiteSpace(apiName))
            {
                var c = context.GetStrings(CultureInfo.InvariantCulture);
                c?.TryAddString($"ValueType.{selectionValueName}.{CultureVariant.ApiName}", apiName);
                method.UpdateApiNames();
            }

            return selectionValueName;
        }

        /// <summary>
        /// Overrides approval counts in approvalDictionary with values from the change release
        /// cycle customization that applies to the entity's element type, and returns the same
        /// dictionary. Two groups are handled: AdditionalApprovers (ATX_APPROVERS,
        /// ATX_COUNT_OF_APPROVALS) and QualityManager (ATX_QUALITY_MANAGER,
        /// ATX_COUNT_OF_QM_APPROVALS). A group is touched only when its key is already in the
        /// dictionary, the entity has the group's approver attribute and the rule set finds an
        /// element type.
        /// </summary>
        public static Dictionary<string, int?> GetApprovalCountsFromCustomization(Services.ContextService.IContext context, IEntity entity, Dictionary<string, int?> approvalDictionary)
        {
            if (entity == null)
            {
                return approvalDictionary;
            }

            var customCountAttributes = new Dictionary<string, Tuple<string, string>>
            {
                { "AdditionalApprovers", Tuple.Create("ATX_APPROVERS", "ATX_COUNT_OF_APPROVALS") },
                { "QualityManager", Tuple.Create("ATX_QUALITY_MANAGER", "ATX_COUNT_OF_QM_APPROVALS") }
            }.AsReadOnly();

            // The method comes from the entity's application layer storage, not from the context;
            // the context supplies only the rule set.
            var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            foreach (var key in customCountAttributes)
            {
                if (approvalDictionary.TryGetValue(key.Key, out var value) && method.GetAttributeTypeRef(entity, key.Value.Item1) is { } att &&
                    context.RuleSet.TryGetElementType(entity, out var elementType))
                {
                    // All CFG items of the customization type are fetched for each group inside
                    // the loop. The first one whose ATX_VALID_FOR_ELEMENT_TYPES list contains the
                    // element type name is used, and a missing list counts as empty.
                    var allCustomizations = entity.Storage.FindEntities(typeof(IItem).YieldThis(),
                        ItemKind.CFG.YieldThis(), "OTX_CUSTOMIZATION_CHANGE_RELEASE_CYCLE".YieldThis());
                    var customization = allCustomizations.FirstOrDefault(c =>
                        (c.GetAttributeValue("ATX_VALID_FOR_ELEMENT_TYPES", CultureInfo.InvariantCulture) as IEnumerable<string>
                          ?? Array.Empty<string>()).Contains(elementType.Name));
                    if (customization != null)
                    {
                        // Read with default 0, so a missing count acts like 0. For example, a
                        // stored 3 replaces the entry, while 0 keeps whatever was there.
                        var customCount = customization.GetAttributeValue(key.Value.Item2, 0, CultureInfo.InvariantCulture);
                        if (customCount != 0)
                        {
                            approvalDictionary[key.Key] = customCount;
                        }
                    }
                }
            }

            return approvalDictionary;
        }

        /// <summary>
        /// Maps each culture's AT_DESC attribute to its value formatted as a string, so a null
        /// value becomes an empty string. ToDictionary throws when two attributes share a culture.
        /// </summary>
        public static IDictionary<CultureInfo, string> GetDescriptions(this IConfigCustomization cc, IEntity entity)
        {
            return entity.GetAttributes("AT_DESC".YieldThis(), null).ToDictionary(a => a.Culture, a => $"{a.Value}");
        }

        /// <summary>
        /// Returns whether users and user groups may be included for the participant group key,
        /// read from the release cycle settings of the element type's primary mapped entity type.
        /// Settings are looked up as key plus ".IncludeUsers" and ".IncludeUserGroups". A missing
        /// setting falls back to true for QualityManager and false for any other key, e.g.
        /// QualityManager with only IncludeUsers set false gives (false, true). A missing context,
        /// element type, key or release cycle entry gives (false, false).
        /// </summary>
        public static (bool IncludeUsers, bool IncludeUserGroups) GetIncludeParticipantsResult(Services.ContextService.IContext context, ElementType elementType, string key)
        {
            if (context == null)
            {
                return (false, false);
            }
            if (elementType == null)
            {
                return (false, false);
            }
            if (string.IsNullOrEmpty(key))
            {
                return (false, false);
            }

            if (!context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(elementType.PrimaryMapping.EntityTypeString, out var releaseCycleElementType))
            {
                return (false, false);
            }
            bool defaultValue;
            switch (key)
            {
                case "QualityManager":
                    defaultValue = true;
                    break;
                case "AdditionalApprovers":
                    defaultValue = false;
                    break;
                default:
                    defaultValue = false;
                    break;
            }

            var includeUsers = !releaseCycleElementType.TryGetValue($"{key}.IncludeUsers", out var users) ? defaultValue : users.ValueToBool();
            var includeUserGroups = !releaseCycleElementType.TryGetValue($"{key}.IncludeUserGroups", out var userGroups) ? defaultValue : userGroups.ValueToBool();
            return (includeUsers, includeUserGroups);
        }

        /// <summary>
        /// Maps a participant group key to the attribute that marks a user group for inclusion; any
        /// other key, including null, gives an empty string.
        /// </summary>
        public static string GetInludeUserGroupAttributeByGroupKey(string key)
        {
            switch (key)
            {
                case "QualityManager":
                    return "ATX_RELEASE_CYCLE_INCLUDE_AS_QUALITY_MANAGER";

                case "AdditionalApprovers":
                    return "ATX_RELEASE_CYCLE_INCLUDE_IN_APPROVALS";
                default:
                    return $"";
            }
        }

        /// <summary>
        /// Same mapping as GetDescriptions, for AT_NAME.
        /// </summary>
        public static IDictionary<CultureInfo, string> GetNames(this IConfigCustomization cc, IEntity entity)
        {
            return entity.GetAttributes("AT_NAME".YieldThis(), null).ToDictionary(a => a.Culture, a => $"{a.Value}");
        }

        /// <summary>
        /// Removes ATX_APPROVERS from the passed set when the release cycle for the entity's
        /// element type enables neither approver users nor approver user groups; otherwise the set
        /// is returned unchanged. The set is modified in place and the same instance is returned. A
        /// missing AddApproverUsers or AddApproverUserGroups setting counts as false, so a cycle
        /// with neither setting drops the attribute.
        /// </summary>
        public static IEnumerable<string> GetReleaseRelevantAttributes(Services.ContextService.IContext context, IEntity entity, HashSet<string> attributes)
        {
            if (context == null)
            {
                return attributes;
            }
            if (entity == null)
            {
                return attributes;
            }
            if (!attributes.Contains("ATX_APPROVERS"))
            {
                return attributes;
            }
            var elementType = context.RuleSet.GetElementType(entity);
            if (elementType == null)
            {
                return attributes;
            }
            if (!context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(elementType.PrimaryMapping.EntityTypeString, out var releaseCycleElementType))
            {
                return attributes;
            }
            var includeUsers = releaseCycleElementType.TryGetValue("AddApproverUsers", out var users) && users.ValueToBool();
            var includeUserGroups = releaseCycleElementType.TryGetValue("AddApproverUserGroups", out var userGroups) && userGroups.ValueToBool();

            if (!includeUsers && !includeUserGroups)
            {
                attributes.Remove("ATX_APPROVERS");
            }
            return attributes;
        }

        /// <summary>
        /// Applies the same check as GetReleaseRelevantAttributes to the AdditionalApprovers
        /// property but never modifies the input. When both flags are off it returns a deferred
        /// Except sequence over the set; otherwise it returns the set itself. Because Except is
        /// evaluated lazily, later changes to the set show up when the result is enumerated.
        /// </summary>
        public static IEnumerable<string> GetReleaseRelevantProperties(Services.ContextService.IContext context, IEntity entity, HashSet<string> properties)
        {
            if (context == null)
            {
                return properties;
            }
            if (entity == null)
            {
                return properties;
            }
            var elementType = context.RuleSet.GetElementType(entity);
            if (elementType == null)
            {
                return properties;
            }
            if (!context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(elementType.PrimaryMapping.EntityTypeString, out var releaseCycleElementType))
            {
                return properties;
            }
            var includeUsers = releaseCycleElementType.TryGetValue("AddApproverUsers", out var users) && users.ValueToBool();
            var includeUserGroups = releaseCycleElementType.TryGetValue("AddApproverUserGroups", out var userGroups) && userGroups.ValueToBool();

            if (includeUsers || includeUserGroups)
            {
                return properties;
            }

            return properties.Except("AdditionalApprovers".YieldThis());

        }

        /// <summary>
        /// Same mapping as GetDescriptions, for ATX_SHORT_KEY.
        /// </summary>
        public static IDictionary<CultureInfo, string> GetShortKeys(this IConfigCustomization cc, IEntity entity)
        {
            return entity.GetAttributes("ATX_SHORT_KEY".YieldThis(), null).ToDictionary(a => a.Culture, a => $"{a.Value}");
        }

        /// <summary>
        /// Same mapping as GetDescriptions, for ATX_ATTRIBUTE_TOOLTIP.
        /// </summary>
        public static IDictionary<CultureInfo, string> GetToolTips(this IConfigCustomization cc, IEntity entity)
        {
            return entity.GetAttributes("ATX_ATTRIBUTE_TOOLTIP".YieldThis(), null).ToDictionary(a => a.Culture, a => $"{a.Value}");
        }

        /// <summary>
        /// Marks the filter set as hidden by adding an Include filter keyed "editor" when editorkey
        /// is true, otherwise the fixed hidden key; Show with the same flag removes it.
        /// </summary>
        public static void Hide(this IConfigCustomization cc, HashSet<Filter> filters, bool editorkey)
        {
            filters.Add(new Filter
            {
                Mode = FilterMode.Include,
                Key = editorkey ? "editor" : HIDDEN_FILTER
            });
        }

        /// <summary>
        /// Registers each customization class as an IConfigCustomization under its own class name,
        /// so it can be resolved by that name; this has to run before any of them is resolved.
        /// </summary>
        public static void RegisterCustomizationServices()
        {
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideLayoutCustomization>(nameof(HideLayoutCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideAttributesCustomization>(nameof(HideAttributesCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideRelationsCustomization>(nameof(HideRelationsCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideGlobalGroupsCustomization>(nameof(HideGlobalGroupsCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, RenamePlainTextCustomization>(nameof(RenamePlainTextCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, RenameHtmlTextCustomization>(nameof(RenameHtmlTextCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideNavigationItemCustomization>(nameof(HideNavigationItemCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, HideRelatedGlobalObjectTypesCustomization>(nameof(HideRelatedGlobalObjectTypesCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateSingleLineTextAttributeCustomization>(nameof(CreateSingleLineTextAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateMultiLineTextAttributeCustomization>(nameof(CreateMultiLineTextAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateMaskedTextAttributeCustomization>(nameof(CreateMaskedTextAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateHtmlAttributeCustomization>(nameof(CreateHtmlAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateLinksValueAttributeCustomization>(nameof(CreateLinksValueAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateBooleanAttributeCustomization>(nameof(CreateBooleanAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateIntegerAttributeCustomization>(nameof(CreateIntegerAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateFloatAttributeCustomization>(nameof(CreateFloatAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateDateAttributeCustomization>(nameof(CreateDateAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateConstNameReturnAttributeCustomization>(nameof(CreateConstNameReturnAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateSelectionValueAttributeCustomization>(nameof(CreateSelectionValueAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateMultiSelectionValueAttributeCustomization>(nameof(CreateMultiSelectionValueAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateSelectionValueCustomization>(nameof(CreateSelectionValueCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, MandatoryAttributeCustomization>(nameof(MandatoryAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, MandatoryContextCustomization>(nameof(MandatoryContextCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, InformativeAttributeCustomization>(nameof(InformativeAttributeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ExtendUsersContextCustomization>(nameof(ExtendUsersContextCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, IsAvailableInModellingCustomization>(nameof(IsAvailableInModellingCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CollapseFacetViewRefCustomization>(nameof(CollapseFacetViewRefCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ShapeTypeCustomization>(nameof(ShapeTypeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateExternalSystemTypeCustomization>(nameof(CreateExternalSystemTypeCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ChangeReleaseCycleCustomization>(nameof(ChangeReleaseCycleCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ChangeRestrictionByPermissionCustomization>(nameof(ChangeRestrictionByPermissionCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, SetNameFormatCustomization>(nameof(SetNameFormatCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ExtendPropertyCollectionCustomization>(nameof(ExtendPropertyCollectionCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, SetDefaultLayoutCustomization>(nameof(SetDefaultLayoutCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, AddExistingPropertiesToViewCustomization>(nameof(AddExistingPropertiesToViewCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, SetShapeDisplayFormatCustomization>(nameof(SetShapeDisplayFormatCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, ShowShapeNumbersCustomization>(nameof(ShowShapeNumbersCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, CreateFacetViewTableCustomization>(nameof(CreateFacetViewTableCustomization));
            ServiceLocator.Current.RegisterType<IConfigCustomization, AddNavigationItemCustomization>(nameof(AddNavigationItemCustomization));
        }

        /// <summary>
        /// Removes only the first filter whose key matches. The match is on Key alone, so the
        /// filter's mode doesn't matter; when none is found the set stays unchanged.
        /// </summary>
        public static void Show(this IConfigCustomization cc, HashSet<Filter> filters, bool editorkey)
        {
            var hiddenFilter = filters.FirstOrDefault(f => editorkey ? f.Key == "editor" : f.Key == HIDDEN_FILTER);
            if (hiddenFilter != null)
            {
                filters.Remove(hiddenFilter);
            }
        }

        /// <summary>
        /// For each element type, finds the attribute ref on its primary mapped entity type and
        /// sets Kind to kindType when not all of kindType's flags are present. This replaces the
        /// whole Kind rather than adding flags, e.g. Kind Name with kindType Informative becomes
        /// Informative alone. Returns false only for a blank key or no element types; element types
        /// without the entity type or the ref are skipped and still count as success.
        /// </summary>
        private static bool ConfigureValidForElementTypes(IEntity entity, string attributeTypeString, Services.ContextService.IContext context, KindType kindType, IEnumerable<ElementType> elementTypes)
        {
            if (string.IsNullOrWhiteSpace(attributeTypeString) || elementTypes.IsEmpty())
            {
                return false;
            }
            foreach (var et in elementTypes)
            {
                var typ = et.GetPrimaryMappedEntityType(context);
                if (typ != null && typ.AttributeTypeRefs.TryGetValue(attributeTypeString, out var atr))
                {
                    // The mask test is true when any flag of kindType is missing; when all are
                    // present, Kind stays as it is, including any extra flags.
                    if ((atr.Kind & kindType) != kindType)
                    {
                        atr.Kind = kindType;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the attribute key from the entity's invariant ATX_VALID_FOR_ATTRIBUTE_TYPE value
        /// and delegates to the overload that takes the key.
        /// </summary>
        internal static bool ChangeAttributeKindType(Services.ContextService.IContext context, IEntity entity, KindType kindType, IEnumerable<ElementType> elementTypes)
        {
            var attributeTypeString = entity.GetAttributeValue<string>("ATX_VALID_FOR_ATTRIBUTE_TYPE", CultureInfo.InvariantCulture);
            return ChangeAttributeKindType(context, entity, kindType, attributeTypeString, elementTypes);
        }

        /// <summary>
        /// Rejects null or empty keys; whitespace-only keys pass here and are rejected in
        /// ConfigureValidForElementTypes.
        /// </summary>
        internal static bool ChangeAttributeKindType(Services.ContextService.IContext context, IEntity entity, KindType kindType, string attributeTypeString, IEnumerable<ElementType> elementTypes)
        {
            if (string.IsNullOrEmpty(attributeTypeString))
            {
                return false;
            }
            return ConfigureValidForElementTypes(entity, attributeTypeString, context, kindType, elementTypes);
        }

        /// <summary>
        /// Writes localized texts under baseKey: names under the key itself, and descriptions,
        /// tooltips and short keys under baseKey plus the matching CultureVariant suffix, one
        /// string per culture that has a string collection. names must not be null, while the other
        /// dictionaries may be null and are then skipped.
        /// </summary>
        internal static void TryAddTextKeysAndStrings(Services.ContextService.IContext context, string baseKey, IDictionary<CultureInfo, string> names, IDictionary<CultureInfo, string> descriptions = null, IDictionary<CultureInfo, string> tooltips = null, IDictionary<CultureInfo, string> shortKeys = null, string apiName = null)
        {
            foreach (var kvp in names)
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString(baseKey, kvp.Value);
                }
            }

            foreach (var kvp in descriptions.CheckNull())
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"{baseKey}.{CultureVariant.Description}", kvp.Value);
                }
            }
            foreach (var kvp in tooltips.CheckNull())
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"{baseKey}.{CultureVariant.ToolTip}", kvp.Value);
                }
            }
            foreach (var kvp in shortKeys.CheckNull())
            {
                var stringCollection = context.GetStrings(kvp.Key);
                if (stringCollection != null)
                {
                    stringCollection.TryAddString($"{baseKey}.{CultureVariant.ShortKey}", kvp.Value);
                }
            }
            // A non-blank API name goes to the invariant culture's collection and triggers
            // UpdateApiNames, which needs context.Method to be the concrete Method type.
            if (!string.IsNullOrWhiteSpace(apiName))
            {
                var c = context.GetStrings(CultureInfo.InvariantCulture);
                c?.TryAddString($"{baseKey}.{CultureVariant.ApiName}", apiName);
                (context.Method as FrameworkServices.Configuration.Method.Method).UpdateApiNames();
            }
        }
    }
}
