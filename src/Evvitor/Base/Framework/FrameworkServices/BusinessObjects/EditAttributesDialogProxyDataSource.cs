/*
 * Restricts the values of an edit-attributes dialog to those that the entity's Detail facet view
 * would show for the same entity. FilterValues reloads the entity by its stored version or context
 * key and resolves its entity type and facet. It then builds a context token whose filters add the
 * type's inheritance hierarchy, the item kind and an edit-attributes marker. The Detail view's
 * data source is queried group by group with that token, and the keys it returns become the
 * allow-list for pruning the incoming values. IsReadOnly reports the dialog as editable.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class EditAttributesDialogProxyDataSource : DialogProxyDataSource
    {
        /// <summary>
        /// Key of an info entry; it is left out of the allow-list and is never removed from the
        /// result.
        /// </summary>
        private const string INFO_OBJECT_NAME = "__Info";

        public EditAttributesDialogProxyDataSource(SettingsBase settings) : base(settings)
        {
        }

        /// <summary>
        /// Filter the dictionary of values, such that it contains only
        /// entries for the object in structure, which are actually edit-able.
        /// This filtering may involve the dynamic evaluation of some rules.
        /// </summary>
        /// <param name="values">values to be
        /// filtered</param>
        /// <param name="proxy">Proxy object for which to filter
        /// properties</param>
        /// <param name="token">The token.</param>
        /// <returns>values,
        /// filtered</returns>
        public override IDictionary<string, object> FilterValues(IDictionary<string, object> values, ProxyBase proxy, ContextToken token)
        {
            // Entries are removed from this copy, so the loop below can enumerate the caller's
            // dictionary while it stays unchanged.
            var filteredValues = new Dictionary<string, object>();

            if (values == null)
            {
                return filteredValues;
            }

            foreach (var keyValues in values)
            {
                filteredValues[keyValues.Key] = keyValues.Value;
            }

            // When the proxy or token is missing, or the entity, type, facet or Detail view cannot
            // be resolved, the input dictionary itself is returned unfiltered instead of the copy.
            if (proxy == null)
            {
                return values;
            }

            if (token == null)
            {
                return values;
            }

            var versionKey = Utilities.StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "application/x-attribute.base-version-key", CultureInfo.InvariantCulture);
            var originKEy = Utilities.StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "application/x-attribute.base-context-key", CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(versionKey) && string.IsNullOrWhiteSpace(originKEy))
            {
                return values;
            }

            // The version key is preferred for the lookup; the context key is used only when the
            // version key is null.
            var primaryEntity = StorageUtility.LoadByOriginKey<IEntity>(proxy.Context.Storage, versionKey ?? originKEy);

            if (primaryEntity == null)
            {
                return values;
            }

            var entityType = MethodHelper.FindEntityType(proxy.Method, primaryEntity);

            var attributeTypes = entityType?.AttributeTypes;

            if (attributeTypes == null)
            {
                return values;
            }

            var facet = proxy.Context.Rules.DetermineFacet(primaryEntity);
            if (facet == null)
            {
                return values;
            }

            if (!facet.Type.FacetViews.TryGetValue("Detail", out var facetView))
            {
                return values;
            }

            // Token for the entity's own facet and its Detail view, keeping the caller's role,
            // user and cancellation token.
            var baseToken = ContextToken.CreateContextToken(
                facet,
                proxy.Context,
                token.Role,
                token.User,
                facetView,
                token.CancellationToken
            );

            // The extra filters are every name in the type's inheritance hierarchy, an ItemKind
            // entry for items (null for other entities), and the edit-attributes marker. For an
            // item of kind X this gives the hierarchy names, then ItemKind.X, then
            // OnlyEditAttributesSource.
            var allFiltersToken = ContextToken.CreateContextTokenWithExtendedFilters(
                baseToken,
                entityType.InheritanceHierarchy
                    .Append(primaryEntity is IItem item ? $"ItemKind.{item.Kind}" : null)
                    .Append("OnlyEditAttributesSource")
            );

            // The allow-list holds the values of every non-empty group of the Detail view, with
            // the info entry dropped. When a key occurs in several groups only its first
            // occurrence is kept, so ToDictionary never meets a duplicate key.
            var values2 = baseToken.FacetView.DataSource.GetGroups(allFiltersToken)
                .Where(g => g.Properties.IsNotEmpty())
                .SelectMany(g => baseToken.FacetView.DataSource.GetValues(allFiltersToken, proxy, g.Group.Key, false).Where(kvp => kvp.Key != INFO_OBJECT_NAME))
                .DistinctBy(kvp => kvp.Key)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Relation attributes behind the allowed related contexts, so that a related value is
            // kept when its key differs but its relation attribute is shown.
            var validRelationAttributes = values2.Values
                .Select(v => ((v as RelatedContext)?.Configuration as IRelationAttributeContext)?.RelationAttribute)
                .ExcludeNullValues()
                .ToHashSet();

            // The info entry and the two revision-reason keys are skipped here and therefore
            // always stay in the result.
            foreach (var valueEntry in values.Where(kvp => !kvp.Key.In(INFO_OBJECT_NAME, "ATX_REASON_FOR_ATTRIBUTE_REVISION", "ATX_REASON_FOR_REVISION_LINKS")))
            {
                // Attribute keys (AT_ or ATX_ prefix, in any case) must both exist on the entity
                // type and appear in the allow-list; failing either check removes them.
                if (valueEntry.Key.StartsWith("AT_", StringComparison.InvariantCultureIgnoreCase) || valueEntry.Key.StartsWith("ATX_", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!attributeTypes.TryGetValue(valueEntry.Key, out _))
                    {
                        filteredValues.TryRemove(valueEntry.Key);
                    }

                    if (!values2.ContainsKey(valueEntry.Key))
                    {
                        filteredValues.TryRemove(valueEntry.Key);
                    }

                    continue;
                }

                // Any other key survives only if the allow-list has it, or if it is a related
                // context whose relation attribute is in the set built above.
                if (!values2.ContainsKey(valueEntry.Key))
                {
                    if (valueEntry.Value is RelatedContext rc)
                    {
                        if (rc.Configuration is IRelationAttributeContext irac)
                        {
                            if (validRelationAttributes.Contains(irac.RelationAttribute))
                            {
                                continue;
                            }
                        }

                        filteredValues.TryRemove(valueEntry.Key);
                    }
                    else
                    {
                        filteredValues.TryRemove(valueEntry.Key);
                    }
                }
            }


            return filteredValues;
        }

        /// <summary>
        /// Determines whether the values of the <see cref="IEntity" /> of the ProxyView are readonly.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy, may be null.</param>
        /// <returns>
        /// <c>true</c> if the values of the <see cref="IEntity" /> of the ProxyView are readonly; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            // The dialog is always editable, whatever the token or proxy.
            return false;
        }
    }
}
