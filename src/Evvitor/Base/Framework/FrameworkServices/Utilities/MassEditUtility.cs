/*
 * Supports a mass-edit dialog over a selection of entities. Selection keys are loaded into
 * entities, with shapes swapped for their items or latest versions, and each entity is paired with
 * a read-only flag. The attribute and related-context properties editable on every selected entity
 * are then found by intersecting per-entity property sets with a case-insensitive key comparer.
 * SetAffectedElementsInformation writes which entities the edit will and will not change onto the
 * dialog's entity, and GenerateDiffHtml renders a change as HTML tables, with AddChanges and the
 * two change delegates splitting list-like values into unchanged, added and removed entries. Apart
 * from constants and the comparer, no state is shared between calls.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Evvitor;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Localization;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage;
    using Evvitor.Base.Framework.Utilities;

    public static class MassEditUtility
    {
        /// <summary>
        /// Splits an old and a new value into three sequences: entries in both, entries only in the
        /// new value and entries only in the old value. AddChanges calls it to build one diff row.
        /// </summary>
        private delegate void GetChangesAction<in TValue, TResult>(
            ProxyBase oldProxy, ContextToken oldToken, TValue oldValue, ProxyBase newProxy, ContextToken newToken, TValue newValue, out IEnumerable<TResult> unchanged, out IEnumerable<TResult> added, out IEnumerable<TResult> removed);

        private const string AFFECTED_ELEMENTS_HINT_ATTRIBUTE_TYPE = "ATX_MASS_EDIT_AFFECTED_ELEMENTS_HINT";
        internal const string DEFAULT_FACETVIEW = "MassEdit";
        private const string MASS_EDIT_AFFECTED_ELEMENTS_HINT = "MassEditAffectedElementsHint";
        internal const string MASS_EDIT_ITEM_TYPE = "OTX_MASS_EDIT";
        internal const string PREFIX = "ATX_CUSTOM_MASS_EDIT";
        internal const string RELATED_AFFECTED_ELEMENTS_ATTRIBUTE_TYPE = "ATX_MASS_EDIT_RELATED_AFFECTED_ELEMENTS";
        private const string RELATED_NON_CHANGEABLE_ELEMENTS_ATTRIBUTE_TYPE = "ATX_MASS_EDIT_RELATED_NON_CHANGEABLE_ELEMENTS";
        internal const string RESET_SELECTABLE_VALUE_AT_ALL_ENTITIES = "MassEditResetSelectableValueAtAllEntitites";
        internal const string SELECTION_FILTER_ATTRIBUT_SETTING = "AttributeType";
        internal const string SELECTION_FILTER_ENTITY_TYPES_SETTING = "EntityTypes";
        internal const string SUFFIX_ADD = "ADD";
        internal const string SUFFIX_ADDORREPLACE = "ADDORREPLACE";
        internal const string SUFFIX_REMOVE = "REMOVE";
        internal const string SUFFIX_SUMMARY = "SUMMARY";
        /// <summary>
        /// Makes two properties equal when their "group_item" keys match ignoring case, so "G_A"
        /// and "g_a" collide. The HashSets in GetPropertiesOfDialogProxySelection use it, so
        /// IntersectWith matches the same property coming from different entities.
        /// </summary>
        private static readonly IEqualityComparer<FacetViewProperty> _facetViewPropertyComparer = GenericEqualityComparer<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetViewProperty>.Create(f => MassEditUtility.GetFacetViewPropertyKey(f), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Walks the new properties and writes, for each one also present among the old properties
        /// with a different value, a div holding a heading and a table of new and old rows. Returns
        /// null for a null or invalid change, and an empty string when nothing differs.
        /// </summary>
        public static string GenerateDiffHtml(
            this Evvitor.Base.Framework.FrameworkServices.BusinessObjects.ChangeInformation changeInformation,
            bool includeUpdatedProxyName)
        {
            if (changeInformation == null)
            {
                return null;
            }

            if (!changeInformation.IsValid)
            {
                return null;
            }

            var storageHelper = changeInformation.OldToken.Context.Storage;

            var sb = new StringBuilder();

            foreach (var property in changeInformation.NewProperties)
            {
                // Properties that exist only on the new side get no diff section.
                if (!changeInformation.OldProperties.ContainsKey(property.Key))
                {
                    continue;
                }

                var oldValue = changeInformation.GetOldValue(property.Key);

                var newValue = changeInformation.GetNewValue(property.Key);

                if (newValue == null && oldValue == null)
                {
                    continue;
                }

                // Both being null was handled above, so when newValue is null the old value is
                // non-null and its Equals is called instead.
                if (newValue?.Equals(oldValue) ?? oldValue.Equals(newValue))
                {
                    continue;
                }

                // The proxy name heading is written inside the loop, so it appears once per
                // changed property, not once per change.
                if (includeUpdatedProxyName)
                {
                    sb.Append("<h1>" + SecurityElement.Escape(changeInformation.OldProxy.Name) + "</h1>");
                }

                sb.Append("<div class=\"edit-attributes-description\">");

                // The heading text comes from the old property whose inner key matches ignoring
                // case, falling back to the new property's own key.
                var title = changeInformation.OldProperties.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Key.Key, property.Key.Key)).Key ?? property.Key;

                sb.Append("<h1>" + SecurityElement.Escape(title.GetLocalizedDisplayName(storageHelper, changeInformation.Culture)));

                // The return value is ignored; pAType stays null for unknown keys, and every later
                // use checks for null first.
                changeInformation.OldToken.Context.Method.TryGetAttributeType(property.Key.Key, out var pAType);

                // For attribute types that vary by culture, the heading also names the data
                // culture in parentheses.
                if (pAType != null && !pAType.IsInvariantCulture)
                {
                    sb.AppendFormat(" ({0})", SecurityElement.Escape(ExternalServices.GetDataCulture().GetLocalizedDisplayName(changeInformation.OldToken.Context, null, changeInformation.Culture)));
                }

                sb.Append("</h1>");
                sb.Append("<table>");

                if (newValue != null)
                {
                    if (newValue is Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext rc)
                    {
                        // Related contexts get one row of proxies marked unchanged, added or
                        // removed, each shown by its related title from the old token.
                        AddChanges<Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext, ProxyBase>(sb, changeInformation.OldProxy, changeInformation.OldToken, oldValue as Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext, changeInformation.NewProxy, changeInformation.NewToken, rc, GetRelatedContextChanges, p => rc.Configuration.GetRelatedTitle(changeInformation.OldToken, p));
                    }
                    else if (property.Value.Item1.GroupItem is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute attribute && pAType != null)
                    {
                        var dataType = pAType.DataType;

                        // Link values also get an added/removed row. The tooltip joins the
                        // locator, the protocol and the MIME type, so locator "a", protocol "p"
                        // and MIME type "m" give "a on p (m)".
                        if (dataType == AttributeDataType.LinksValue)
                        {
                            AddChanges<LinksValue, Link>(sb, changeInformation.OldProxy, changeInformation.OldToken, oldValue as LinksValue, changeInformation.NewProxy, changeInformation.NewToken, newValue as LinksValue, GetLinksValueChanges, l => l.Title, l =>
                            {
                                var t = l.Locator ?? "";

                                if (!string.IsNullOrWhiteSpace(l.FileProtocolKey))
                                {
                                    t = t + " on " + l.FileProtocolKey;
                                }

                                if (!string.IsNullOrWhiteSpace(l.MimeType))
                                {
                                    t = t + " (" + l.MimeType + ")";
                                }

                                return t;
                            });
                        }
                        else
                        {
                            // The formatted display value becomes the visible text, and the raw
                            // value goes into the title attribute as a tooltip.
                            HtmlSnippet(true, changeInformation.NewProxy.PrimaryEntity.GetAttributeValueForDisplay(attribute.Key, changeInformation.Culture, null), new KeyValuePair<string, object>("title", newValue));
                        }
                    }
                    else
                    {
                        HtmlSnippet(true, newValue?.ToString(), new KeyValuePair<string, object>[] { });
                    }
                }

                // The old-value row is only written for plain values, because related contexts and
                // links already list their removed entries in the change row above.
                if (oldValue != null && !(oldValue is Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext) && !(oldValue is LinksValue))
                {
                    if (property.Value.Item1.GroupItem is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute oldAttribute && pAType != null && pAType.DataType != AttributeDataType.LinksValue)
                    {
                        HtmlSnippet(false, changeInformation.OldProxy.PrimaryEntity.GetAttributeValueForDisplay(oldAttribute.Key, changeInformation.Culture, null), new KeyValuePair<string, object>("title", oldValue));
                    }
                    else
                    {
                        HtmlSnippet(false, oldValue?.ToString(), new KeyValuePair<string, object>[] { });
                    }
                }

                sb.Append("</table>");
                sb.Append("</div>");
            }

            return sb.ToString();

            // Writes one table row: new values in a span with class edit-attributes-new, old
            // values in an s element with class edit-attributes-old. Attribute values and the
            // inner text pass through SecurityElement.Escape.
            void HtmlSnippet(bool isNew, string innerText, params KeyValuePair<string, object>[] attributes)
            {
                sb.AppendFormat("<tr><td><{0} class=\"edit-attributes-", isNew ? "span" : "s");

                sb.Append(isNew ? "new" : "old");
                sb.Append("\"");

                foreach (var pair in attributes)
                {
                    sb.AppendFormat(" {0}=\"{1}\"", pair.Key, SecurityElement.Escape(pair.Value?.ToString()));
                }

                sb.Append(">");
                sb.Append(SecurityElement.Escape(innerText));
                sb.AppendFormat("</{0}></td></tr>", isNew ? "span" : "s");
            }
        }

        /// <summary>
        /// Takes the middle part out of a custom mass-edit attribute name, for example
        /// "ATX_CUSTOM_MASS_EDIT_FOO_ADDORREPLACE" gives "FOO". Names without the prefix or a known
        /// suffix give an empty string.
        /// </summary>
        public static string GetBaseIdFromCustomMassEditAttribute(string attributeName)
        {
            if (string.IsNullOrEmpty(attributeName))
            {
                return string.Empty;
            }

            if (!attributeName.StartsWith(PREFIX))
            {
                return string.Empty;
            }

            if (!attributeName.EndsWith(SUFFIX_REMOVE) && !attributeName.EndsWith(SUFFIX_ADD) && !attributeName.EndsWith(SUFFIX_ADDORREPLACE))
            {
                return string.Empty;
            }

            // Regex.Replace returns the input unchanged when the pattern does not match, for
            // example a name that passes the checks above but lacks the underscores.
            return Regex.Replace(attributeName, "^ATX_CUSTOM_MASS_EDIT_(?<id>.*)_(REMOVE|ADD|ADDORREPLACE)$", "${id}");
        }

        /// <summary>
        /// Keeps the attribute properties that can be mass-edited on this entity. Returns an empty
        /// list when context or entity is null, or when GetProperties finds no entity type, no
        /// mass-edit item type, no facet or no view.
        /// </summary>
        public static IReadOnlyList<FacetViewProperty> GetPropertiesOfAttributes(IContext context, IEntity entity, Facet facet = null, string facetView = null)
        {
            if (context == null)
            {
                return Array.Empty<FacetViewProperty>();
            }

            if (entity == null)
            {
                return Array.Empty<FacetViewProperty>();
            }

            var allProperties = GetProperties(context, entity, out var entityType, out var massEditItemType, out _, facet, facetView);

            return allProperties.Where(property =>
            {
                if (!(property.GroupItem is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute attribute))
                {
                    return false;
                }

                // The attribute must also be declared on the mass-edit item type, which
                // GetProperties has already looked up.
                if (!massEditItemType.AttributeTypes.ContainsKey(attribute.Key))
                {
                    return false;
                }

                if (attribute.IsEditorDisabled)
                {
                    return false;
                }

                if (!entityType.AttributeTypeRefs.TryGetValue(attribute.Key, out var attributeTypeRef))
                {
                    return false;
                }

                // Hidden, informative and name attributes are never offered for mass editing.
                if (attributeTypeRef.Kind is KindType.Hidden or KindType.Informative or KindType.Name)
                {
                    return false;
                }

                // Attributes filled by a value generator are excluded, except when that generator
                // is the default value generator.
                if (attributeTypeRef.ValueGenerator != null && !(attributeTypeRef.ValueGenerator is DefaultValueGenerator))
                {
                    return false;
                }

                return true;
            }).ToList();
        }

        /// <summary>
        /// Finds the properties that every entity selected for the dialog can be edited with, keyed
        /// by "group_item" ignoring case. Returns an empty dictionary when the token or proxy is
        /// null, when the proxy is not a dialog proxy, or when the selection yields no entities.
        /// </summary>
        public static Dictionary<string, FacetViewProperty> GetPropertiesOfDialogProxySelection(ContextToken token, ProxyBase dialogProxy)
        {
            if (token == null)
            {
                return new Dictionary<string, FacetViewProperty>();
            }

            if (dialogProxy == null)
            {
                return new Dictionary<string, FacetViewProperty>();
            }

            if (!ProxyBase.IsDialogProxy(dialogProxy, out ItemProxy _, out EntityProxy _))
            {
                return new Dictionary<string, FacetViewProperty>();
            }

            // Only the entity half of each pair is kept, so entities flagged read-only still take
            // part in the intersection.
            List<IEntity> entities =
                [.. GetEditableEntities(token, GetSelectionEntities(dialogProxy.PrimaryEntity, token, out _))
                .Select(e => e.Item1)];

            if (!entities.Any())
            {
                return new Dictionary<string, FacetViewProperty>();
            }

            // Use the facet base type for getting attributes if this is a facet.

            Facet baseType = null;

            // The dialog entity may name a facet type to use instead of the one each entity's type
            // maps to. If the name is not found, baseType stays null.
            var baseTypeName = dialogProxy.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.base-facet-type-name", CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(baseTypeName))
            {
                token.Context.Rules.Facets.TryGetValue(baseTypeName, out baseType);
            }

            // Every entity is queried with the base facet type. The comparer keys properties by
            // group and item key, ignoring case, so properties from different entities can be
            // intersected.
            var attributeProperties = new HashSet<FacetViewProperty>(GetPropertiesOfAttributes(token.Context, entities[0], baseType, "Detail"), _facetViewPropertyComparer);

            foreach (var entity in entities.Skip(1))
            {
                attributeProperties.IntersectWith(GetPropertiesOfAttributes(token.Context, entity, baseType, "Detail"));
            }

            if (entities.Select(e => e.Type).Distinct().Count() > 1)
            {
                // There are entities of different item/entity types - exclude attributes with a type-specific
                // selection filter (for which we cannot assume that there is an attribute type with the same
                // key available for all entities) from editing.

                attributeProperties = FilterAttributeProperties(token, entities, attributeProperties);
            }

            // Related contexts are intersected the same way but are not passed through the
            // selection-filter check for mixed types.
            var relatedContextProperties = new HashSet<FacetViewProperty>(GetPropertiesOfRelatedContexts(token, entities[0], baseType, "Detail"), _facetViewPropertyComparer);

            foreach (var entity in entities.Skip(1))
            {
                relatedContextProperties.IntersectWith(GetPropertiesOfRelatedContexts(token, entity, baseType, "Detail"));
            }

            // Enumerable.Union uses the default equality of FacetViewProperty, and ToDictionary
            // then keys the result by group and item key ignoring case.
            return attributeProperties.Union(relatedContextProperties).ToDictionary(GetFacetViewPropertyKey, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the related contexts that are neither configured read-only nor read-only for this
        /// entity's proxy under the extended token built by GetProperties.
        /// </summary>
        public static IReadOnlyList<FacetViewProperty> GetPropertiesOfRelatedContexts(ContextToken token, IEntity entity, Facet facet = null, string facetView = null)
        {
            var allProperties = GetProperties(token.Context, entity, out _, out _, out var extendedToken, facet, facetView);

            return allProperties.Where(property =>
            {
                if (!(property.GroupItem is RelatedContextBase relatedContext))
                {
                    return false;
                }

                if (relatedContext.ReadOnly)
                {
                    return false;
                }

                if (relatedContext.IsReadOnly(extendedToken, ProxyBase.Get(token.Context, entity, null)))
                {
                    return false;
                }

                return true;
            }).ToList();
        }

        /// <summary>
        /// Resolves the entities behind a facet-view selection. The shapes output is always a fresh
        /// set, even on the early returns.
        /// </summary>
        public static IReadOnlyList<IEntity> GetSelectionEntities(FacetViewSelection selection, out HashSet<IShape> shapes)
        {
            shapes = new HashSet<IShape>();

            if (selection == null)
            {
                return Array.Empty<IEntity>();
            }

            if (selection.SelectionKeys == null)
            {
                return Array.Empty<IEntity>();
            }

            return [.. GetSelectionEntities(selection.Token, selection.SelectionKeys, out shapes)];
        }

        /// <summary>
        /// Reads the selection keys stored on the dialog entity under the base selection key
        /// attribute and resolves them through the private overload.
        /// </summary>
        public static IReadOnlyList<IEntity> GetSelectionEntities(IEntity entity, ContextToken token, out HashSet<IShape> shapes)
        {
            shapes = new HashSet<IShape>();

            if (entity == null)
            {
                return Array.Empty<IEntity>();
            }

            if (token == null)
            {
                return Array.Empty<IEntity>();
            }

            return [.. GetSelectionEntities(token, RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.base-selection-keys", CultureInfo.InvariantCulture), out shapes)];
        }

        /// <summary>
        /// A null key counts as not a mass-edit attribute.
        /// </summary>
        public static bool IsMassEditAttribute(string key)
        {
            return key?.StartsWith(PREFIX) ?? false;
        }

        /// <summary>
        /// Pairs each entity with a flag that is true when it is read-only. Entities are first
        /// mapped to proxies and passed through LinqUtility.ExcludeNullValues.
        /// </summary>
        internal static IReadOnlyList<(IEntity, bool)> GetEditableEntities(ContextToken token, IEnumerable<IEntity> entities)
        {
            var proxies = LinqUtility.ExcludeNullValues(entities.Select(e => ProxyBase.Get(token.Context, e, null)));

            return proxies.Select(p =>
            {
                var entity = p.PrimaryEntity;

                var facetType = p.FacetType;

                bool readOnly;

                // Without a facet type, an entity is read-only when either its read-only context
                // or its read-only collection context is All. Otherwise the data source of the
                // facet's default view decides.
                if (facetType == null)
                {
                    readOnly = p.PrimaryEntity.GetReadOnlyContext() == ReadOnlyContext.All || p.PrimaryEntity.GetReadOnlyCollectionContext() == ReadOnlyCollectionContext.All;
                }
                else
                {
                    readOnly = facetType.DefaultView.DataSource.IsReadOnly(token, p);
                }

                return (entity, readOnly);
            }).ToList();
        }

        internal static string GetFacetViewPropertyKey(FacetViewProperty facetViewProperty)
        {
            return GetFacetViewPropertyKey(facetViewProperty.Group.Key, facetViewProperty.GroupItem.Key);
        }

        /// <summary>
        /// Joins the two keys with an underscore, so group "G" and item "A" give "G_A".
        /// </summary>
        internal static string GetFacetViewPropertyKey(string groupKey, string groupItemKey)
        {
            return groupKey + "_" + groupItemKey;
        }

        /// <summary>
        /// Checks for the sentinel value that asks to reset a selectable value on all entities,
        /// ignoring case; a null value gives false.
        /// </summary>
        internal static bool IsResetSelectableAtAllEntiesValue(object value)
        {
            return RESET_SELECTABLE_VALUE_AT_ALL_ENTITIES.Equals(value?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits the entities into those the edit can change and those it cannot. It stores both
        /// sets of origin keys in related-entity attributes on the dialog entity and sets a
        /// localized hint with the affected count. Nothing is written when any argument is null or
        /// the entity list is empty.
        /// </summary>
        internal static void SetAffectedElementsInformation(FacetViewSelection sourceSelection, IEnumerable<IEntity> entities, ProxyBase dialogProxy, IEnumerable<FacetViewProperty> modifiedAttributesAndContexts)
        {
            if (sourceSelection == null)
            {
                return;
            }

            if (entities == null || LinqUtility.IsEmpty(entities))
            {
                return;
            }

            if (dialogProxy == null)
            {
                return;
            }

            var dataCulture = ExternalServices.GetDataCulture();

            // An entity counts as non-changeable only if every modified property is read-only for
            // it, or, when no properties are given, if the view's data source marks the whole
            // proxy read-only.
            var nonChangeableEntities = entities.Where(entity => IsReadOnly(sourceSelection.Token, ProxyBase.Get(sourceSelection.Token.Context, entity, null), modifiedAttributesAndContexts)).ToList();

            // Except also drops duplicate entities from the result.
            var affectedEntities = entities.Except(nonChangeableEntities).ToList();

            RelatedEntitiesContext.SetOriginKeys(dialogProxy.PrimaryEntity, RELATED_AFFECTED_ELEMENTS_ATTRIBUTE_TYPE, affectedEntities.Select(e => e.OriginKey), null);

            RelatedEntitiesContext.SetOriginKeys(dialogProxy.PrimaryEntity, RELATED_NON_CHANGEABLE_ELEMENTS_ATTRIBUTE_TYPE, nonChangeableEntities.Select(e => e.OriginKey), null);

            var hintFormat = FrameworkServicesLocalizationUtility.AsLocalizable(MASS_EDIT_AFFECTED_ELEMENTS_HINT).GetLocalizedDisplayName(sourceSelection.Token.Context.Storage, dataCulture);

            // The hint format gets the affected count as {0}: with five entities of which two are
            // non-changeable, it shows 3.
            dialogProxy.PrimaryEntity.SetAttributeValue(AFFECTED_ELEMENTS_HINT_ATTRIBUTE_TYPE, dataCulture, string.Format(hintFormat, affectedEntities.Count));
        }

        /// <summary>
        /// Appends one table row listing the unchanged, then the added, then the removed entries as
        /// spans. The tooltip provider is optional, but without a change delegate or a display name
        /// provider no row is written at all.
        /// </summary>
        private static void AddChanges<TValue, TResult>(
            StringBuilder resultBuilder, ProxyBase oldProxy, ContextToken oldToken, TValue oldValue, ProxyBase newProxy, ContextToken newToken, TValue newValue, GetChangesAction<TValue, TResult> getChangesAction, Func<TResult, string> displayNameProvider, Func<TResult, string> tooltipProvider = null)
        {
            // Each entry becomes a span with class edit-attributes-unchanged, -added or -removed.
            // Its escaped display name is the text, with an optional escaped title.
            void AppendChange(string change, TResult result)
            {
                resultBuilder.Append("<span class=\"edit-attributes-");

                resultBuilder.Append(SecurityElement.Escape(change));

                resultBuilder.Append("\"");

                if (tooltipProvider != null)
                {
                    resultBuilder.Append(" title=\"");

                    resultBuilder.Append(SecurityElement.Escape(tooltipProvider.Invoke(result)));

                    resultBuilder.Append("\"");
                }
                resultBuilder.Append(">");

                resultBuilder.Append(SecurityElement.Escape(displayNameProvider.Invoke(result)));

                resultBuilder.Append("</span>");
            }

            if (getChangesAction == null)
            {
                return;
            }

            if (displayNameProvider == null)
            {
                return;
            }

            resultBuilder.Append("<tr><td>");

            // The delegate fills all three out sequences before any of them is read.
            getChangesAction(oldProxy, oldToken, oldValue, newProxy, newToken, newValue, out var unchanged, out var added, out var removed);

            foreach (var u in unchanged)
            {
                AppendChange("unchanged", u);
            }
            foreach (var a in added)
            {
                AppendChange("added", a);
            }
            foreach (var r in removed)
            {
                AppendChange("removed", r);
            }

            resultBuilder.Append("</td></tr>");
        }

        /// <summary>
        /// Used when the selection mixes entity types. It keeps only attribute properties whose key
        /// has no selection filter on any of the selected entities' types, and drops everything
        /// else, related contexts included.
        /// </summary>
        private static HashSet<FacetViewProperty> FilterAttributeProperties(ContextToken token,
            IEnumerable<IEntity> entities, HashSet<FacetViewProperty> attributeProperties)
        {
            // SelectMany is deferred, so the type lookup runs again for each property checked in
            // the filter below.
            var entityAttributeTypeRefs = entities.SelectMany(e =>
                token.Context.Method.FindEntityType(e.Type).AttributeTypeRefs);

            return LinqUtility.ToHashSet(attributeProperties
                .Where(fvp =>
                    {
                        var groupItem = fvp.GroupItem;

                        if (groupItem is not Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute attribute)
                        {
                            return false;
                        }

                        // The key comparison here is ordinal and case-sensitive.
                        if (entityAttributeTypeRefs.Any(typeRef =>
                            typeRef.Key == attribute.Key && typeRef.Value.SelectionFilterDefinition != null))
                        {
                            return false;
                        }

                        return true;
                    }));
        }

        /// <summary>
        /// Compares the links of two link values: old {A, B} and new {B, C} give B unchanged, C
        /// added and A removed. A null value counts as having no links.
        /// </summary>
        private static void GetLinksValueChanges(ProxyBase oldProxy, ContextToken oldToken, LinksValue oldValue, ProxyBase newProxy, ContextToken newToken, LinksValue newValue, out IEnumerable<Link> unchanged, out IEnumerable<Link> added, out IEnumerable<Link> removed)
        {
            var newLinks = new List<Link>();

            if (newValue != null)
            {
                newLinks.AddRange(newValue.Links);
            }
            var oldLinks = new List<Link>();

            if (oldValue != null)
            {
                oldLinks.AddRange(oldValue.Links);
            }
            var removedLinks = new List<Link>();

            // The dictionary is keyed by the new links, and each flag turns true once the same
            // link is found among the old ones, using Link's own equality.
            var addedLinks = newLinks.ToDictionary(x => x, _ => false);

            foreach (var o in oldLinks)
            {
                if (addedLinks.ContainsKey(o))
                {
                    addedLinks[o] = true;
                }
                else
                {
                    removedLinks.Add(o);
                }
            }

            // These are deferred queries over the dictionary and keep the order of the new links.
            added = addedLinks.Where(x => !x.Value).Select(x => x.Key);
            unchanged = addedLinks.Where(x => x.Value).Select(x => x.Key);
            removed = removedLinks;
        }

        /// <summary>
        /// Resolves the entity type, the mass-edit item type and a facet for the entity, then picks
        /// the requested view or "MassEdit". It builds a token with filters extended for the
        /// entity's proxy and asks that view's data source for its properties. On each early return
        /// the outputs not reached yet stay null.
        /// </summary>
        private static IReadOnlyList<FacetViewProperty> GetProperties(Evvitor.Base.Framework.Services.ContextService.IContext context, IEntity entity, out Evvitor.Base.Framework.Method.IEntityType entityType, out Evvitor.Base.Framework.Method.IItemType massEditItemType, out ContextToken extendedToken, Facet facet = null, string facetView = null)
        {
            entityType = context.Method.FindEntityType(entity);

            massEditItemType = null;

            extendedToken = null;

            if (entityType == null)
            {
                return Array.Empty<FacetViewProperty>();
            }

            if (!context.Method.ItemTypes.TryGetValue(MASS_EDIT_ITEM_TYPE, out massEditItemType))
            {
                return Array.Empty<FacetViewProperty>();
            }

            Facet proxyFacetType;

            ElementType elementType;

            if (!context.Rules.TryDetermineFacetByEntityType(entityType.Key, out elementType, out proxyFacetType))
            {
                // When the entity type maps to no facet, the given facet is only used for item
                // types whose default kind is CXN.
                if (facet != null && entityType is Evvitor.Base.Framework.Method.IItemType itemType && itemType.DefaultKind == ItemKind.CXN)
                {
                    proxyFacetType = facet;
                }
                else
                {
                    return Array.Empty<FacetViewProperty>();
                }
            }

            if (!proxyFacetType.Type.FacetViews.TryGetValue(facetView ?? DEFAULT_FACETVIEW, out var selectedFacetView))
            {
                return Array.Empty<FacetViewProperty>();
            }

            var facetType = proxyFacetType;

            // The extended token is returned through the out parameter, so
            // GetPropertiesOfRelatedContexts can check read-only state against the same filters.
            extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facetType, context, null, null, selectedFacetView), ProxyBase.Get(context, entity, null));

            return selectedFacetView.DataSource.GetProperties(extendedToken).ToList();
        }

        private static void GetRelatedContextChanges(ProxyBase oldProxy, ContextToken oldToken, Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext oldRelatedContext, ProxyBase newProxy, ContextToken newToken, Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext newRelatedContext, out IEnumerable<ProxyBase> unchanged, out IEnumerable<ProxyBase> added, out IEnumerable<ProxyBase> removed)
        {
            // A null old value counts as an empty old relation; GenerateDiffHtml passes oldValue
            // through an "as" cast, which yields null when the old value is not a RelatedContext.
            var newConfig = newRelatedContext.Configuration;

            var oldConfig = oldRelatedContext?.Configuration;

            var removedProxies = new List<ProxyBase>();

            // Same method as GetLinksValueChanges: new proxies are keyed with a flag set when the
            // old relation holds the same proxy, and unmatched old proxies count as removed.
            var addedProxies = newConfig.Get(newToken, newProxy).ToDictionary(p => p, _ => false);

            foreach (var o in oldConfig?.Get(oldToken, oldProxy) ?? Enumerable.Empty<ProxyBase>())
            {
                if (addedProxies.ContainsKey(o))
                {
                    addedProxies[o] = true;
                }
                else
                {
                    removedProxies.Add(o);
                }
            }

            added = addedProxies.Where(x => !x.Value).Select(x => x.Key);
            unchanged = addedProxies.Where(x => x.Value).Select(x => x.Key);
            removed = removedProxies;
        }

        /// <summary>
        /// Loads each key from storage and skips keys that load nothing. Duplicates are not
        /// removed.
        /// </summary>
        private static IReadOnlyList<IEntity> GetSelectionEntities(ContextToken token, IEnumerable<string> selectionKeys, out HashSet<IShape> shapes)
        {
            var selectedEntities = new List<IEntity>();

            shapes = new HashSet<IShape>();

            foreach (var selectionKey in selectionKeys)
            {
                var entity = token.Context.Storage.LoadByOriginKey<IEntity>(selectionKey);

                if (entity == null)
                {
                    continue;
                }

                // Shapes are recorded and replaced by their item. For items whose release cycle
                // supports versions, the last version is used, and nothing is added when no last
                // version is found.
                if (entity is IShape shape)
                {
                    shapes.Add(shape);

                    IItem item = shape.Item;

                    if (token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(item)?.SupportsVersions == true)
                    {
                        if (token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(item, token, LastVersionStrategy.DetectFromRole) is IEntity lastVersionEntity)
                        {
                            selectedEntities.Add(lastVersionEntity);
                        }
                    }
                    else
                    {
                        selectedEntities.Add(item);
                    }
                }
                else
                {
                    selectedEntities.Add(entity);
                }
            }

            return selectedEntities;
        }

        /// <summary>
        /// A null token or proxy counts as not read-only. With properties given, the proxy is
        /// read-only only when all of them are: two properties with one writable give false.
        /// </summary>
        private static bool IsReadOnly(ContextToken token, ProxyBase proxy, IEnumerable<FacetViewProperty> properties)
        {
            if (token == null)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (LinqUtility.IsEmpty(properties))
            {
                return token.FacetView.DataSource.IsReadOnly(token, proxy);
            }

            var readOnly = true;

            foreach (var property in properties)
            {
                readOnly &= token.FacetView.DataSource.IsReadOnly(token, proxy, property.GroupItem);
            }

            return readOnly;
        }
    }
}
