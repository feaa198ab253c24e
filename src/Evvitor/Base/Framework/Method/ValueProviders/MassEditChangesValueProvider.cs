/*
 * Builds a formatted summary of the pending changes of a mass edit entity and exposes it as the
 * read-only value of one placeholder HTML attribute. GetValue checks its inputs and builds a
 * privileged, editor-filtered context token on the Versions facet's MassEdit view for the current
 * user, then passes it to GetChanges. GetChanges collects the entity's attribute and
 * related-context properties and turns each into a change through GetChangeForAttribute or
 * GetChangeForRelatedContext. FormatUtility then renders the changes that are not null. Setting
 * the value is not supported.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

    public class MassEditChangesValueProvider : IAttributeValueProvider {

        private const string MASS_EDIT_CHANGES_ATTRIBUTE_TYPE = "ATX_FACETVIEW_PROPERTY_PLACEHOLDER_HTML";
        private const string MASS_EDIT_FACET_FACET_VIEW_TYPE = "MassEdit";
        private const string MASS_EDIT_FACET_TYPE = "Versions";

        /// <summary>
        /// Localizes the property's current value for the entity; only a non-empty string yields a
        /// change, so null, empty or non-string localized values are skipped. When MassEditUtility
        /// judges the raw value a reset marker, the text is reported as the previous value with no
        /// current value, otherwise as the new current value.
        /// </summary>
        private static FormatUtility.Change GetChangeForAttribute(ContextToken token, ProxyBase proxy, FacetViewProperty property, CultureInfo culture) {
            var attribute = (Attribute)property.GroupItem;
            IAttributeType attributeType;
            MethodHelper.TryGetAttributeType(token.Context.Method, attribute.Key, out attributeType);

            var original = property.Getter(proxy, token);
            var localized = FormatUtility.Localize(proxy, attributeType, culture, original);

            if (localized == null || string.IsNullOrEmpty(localized as string)) {
                return null;
            }

            if (!MassEditUtility.IsResetSelectableAtAllEntiesValue(original)) {
                return new FormatUtility.AttributeValueChange {
                    Name = property.GetLocalizedDisplayName(token.Context.Storage, culture),
                    CurrentValue = localized,
                    PreviousValue = null
                };
            } else {
                return new FormatUtility.AttributeValueChange {
                    Name = property.GetLocalizedDisplayName(token.Context.Storage, culture),
                    CurrentValue = null,
                    PreviousValue = localized
                };
            }
        }

        /// <summary>
        /// Handles only summary properties. The key minus its _SUMMARY suffix, prefixed with the
        /// group key, names up to three related contexts ending in _REMOVE, _ADD and _ADDORREPLACE.
        /// For group G and key PRODUCTS_SUMMARY the lookups are G_PRODUCTS_REMOVE, G_PRODUCTS_ADD
        /// and G_PRODUCTS_ADDORREPLACE, so they match only keys that
        /// MassEditUtility.GetFacetViewPropertyKey builds in that form.
        /// </summary>
        private static FormatUtility.Change GetChangeForRelatedContext(ContextToken token, ProxyBase proxy, FacetViewProperty property, CultureInfo culture, Dictionary<string, RelatedContextBase> relatedContexts) {
            // Returns the sorted titles of the related items a context yields for the entity;
            // ToList fixes the result so the later Any and Union calls work on the stored list.
            IEnumerable<string> GetValues(ContextToken l, ProxyBase m, RelatedContextBase relatedContext) {
                return relatedContext.Get(l, m).Select(n => relatedContext.GetRelatedTitle(l, n)).OrderBy(o => o).ToList();
            }

            if (!Regex.IsMatch(property.GroupItem.Key, "SUMMARY$")) {
                return null;
            }
            var key = Regex.Replace(property.GroupItem.Key, "_SUMMARY$", "");

            RelatedContextBase remove;
            RelatedContextBase add;
            RelatedContextBase addOrReplace;
            relatedContexts.TryGetValue($"{property.Group.Key}_{key}_REMOVE", out remove);
            relatedContexts.TryGetValue($"{property.Group.Key}_{key}_ADD", out add);
            relatedContexts.TryGetValue($"{property.Group.Key}_{key}_ADDORREPLACE", out addOrReplace);

            var previous = remove == null ? Enumerable.Empty<string>() : GetValues(token, proxy, remove);
            var added = add == null ? Enumerable.Empty<string>() : GetValues(token, proxy, add);
            var addedOrReplaced = addOrReplace == null ? Enumerable.Empty<string>() : GetValues(token, proxy, addOrReplace);

            if (!previous.Any() && !added.Any() && !addedOrReplaced.Any()) {
                return null;
            }

            // Added merges the add and add-or-replace titles, with duplicates removed by Union;
            // removed titles come from the remove context only.
            return new FormatUtility.RelatedContextChange {
                Name = property.GetLocalizedDisplayName(token.Context.Storage, culture),
                Added = added.Union(addedOrReplaced).ToList(),
                Removed = previous.ToList()
            };
        }

        public virtual bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return false;
        }

        public virtual object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {
            if (context == null) {
                return null;
            }

            if (entity == null) {
                return null;
            }

            if (culture == null) {
                return null;
            }

            if (String.IsNullOrWhiteSpace(type)) {
                return null;
            }

            if (type != MASS_EDIT_CHANGES_ATTRIBUTE_TYPE) {
                return null;
            }

            if (entity.Type != "OTX_MASS_EDIT") {
                return null;
            }

            // The facet must exist and define the MassEdit view; the same facet found here
            // supplies that view to the token below.
            if (!context.Facets.TryGetValue(MASS_EDIT_FACET_TYPE, out Facet facet) || !context.Facets[MASS_EDIT_FACET_TYPE].Type.FacetViews.ContainsKey(MASS_EDIT_FACET_FACET_VIEW_TYPE)) {
                return null;
            }

            var userService = ServiceLocator.Current.GetService<IUserService>();
            var currentUser = userService?.CurrentUserEntity;

            if (currentUser == null) {
                return null;
            }

            // Determines the current user's highest role, which is passed into the context token.
            var highestRole = StorageUtility.GetHighestRole(currentUser, out var isAdministrator, Role.Editor);

            // Each token wraps the one before it: the base token for the facet view, a privileged
            // copy, a token for the MassEdit facet view, then one with the extra editor filter;
            // GetChanges receives the last.
            var tokenContext = ContextToken.CreateContextToken(facet, context, highestRole, currentUser, facet.Type.FacetViews[MASS_EDIT_FACET_FACET_VIEW_TYPE]);
            var privilegedTokenContext = ContextToken.CreatePrivilegedContextToken(tokenContext);

            var facetTokenContext = ContextToken.CreateFacetViewContextToken(privilegedTokenContext, MASS_EDIT_FACET_FACET_VIEW_TYPE);
            var extendedTokenContext = ContextToken.CreateContextTokenWithExtendedFilters(facetTokenContext, new string[] {
                "editor"
            });

            var changes = GetChanges(extendedTokenContext, ProxyBase.Get(context, entity), culture);

            // With no changes the value is null rather than an empty formatted text.
            if (!changes.Any()) {
                return null;
            }

            return FormatUtility.Format(changes);
        }

        /// <summary>
        /// Reports empty only for a null entity, so it can return false even when GetValue returns
        /// null.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            return (entity == null);
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            throw new NotSupportedException();
        }

        private IEnumerable<FormatUtility.Change> GetChanges(ContextToken token, ProxyBase proxy, CultureInfo culture) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }

            if (proxy == null) {
                throw new ArgumentNullException(nameof(proxy));
            }

            var result = new List<FormatUtility.Change>();

            // Union drops properties that appear in both lists and keeps first-seen order, which
            // is also the order of the formatted changes.
            var properties = MassEditUtility.GetPropertiesOfAttributes(token.Context, proxy.PrimaryEntity)
                .Union(MassEditUtility.GetPropertiesOfRelatedContexts(token, proxy.PrimaryEntity)).ToList();

            // Indexes the related-context properties by their facet view property key for the
            // summary lookups; ToDictionary throws if two of them share a key.
            var relatedContexts = properties
                .Where(property => property.GroupItem is RelatedContextBase)
                .ToDictionary(MassEditUtility.GetFacetViewPropertyKey, property => (RelatedContextBase)property.GroupItem);

            foreach (var property in properties) {
                FormatUtility.Change change;
                // Properties whose group item is neither an attribute nor a related context
                // produce no change.
                switch (property.GroupItem) {
                    case Attribute attribute:
                        change = GetChangeForAttribute(token, proxy, property, culture);
                        break;

                    case RelatedContextBase relatedContext:
                        change = GetChangeForRelatedContext(token, proxy, property, culture, relatedContexts);
                        break;

                    default:
                        change = null;
                        break;
                }
                if (change != null) {
                    result.Add(change);
                }
            }

            return result;
        }

    }
}
