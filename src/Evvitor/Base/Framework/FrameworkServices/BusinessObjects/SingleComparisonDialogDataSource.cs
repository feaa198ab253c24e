/*
 * Supplies the facet view behind a single comparison dialog, where each displayed property renders
 * a localized hint formatted with the changes between the element's shape and its counterpart in
 * the comparison base diagram. GetChanges finds that counterpart through the diagrams' origin key
 * mapping. It reads the Detail view properties of both proxies with an elevated editor token and
 * turns each differing value into a related-context, links or plain attribute change. Access is
 * widened so that plain viewers listed as reviewers on the element or its diagram may open the
 * dialog, and the content definition prefers the single comparison view when the context defines
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Consts;
using static Evvitor.FormatUtility;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Data source for single comparison dialogs, used to display a detail of the changes made to an element
    /// </summary>
    public class SingleComparisonDialogDataSource : DetailDataSource
    {
        /// <summary>
        /// Resource key of the localized mask text. With no changes the mask itself is shown;
        /// otherwise it is passed to FormatUtility.Format together with the changes.
        /// </summary>
        private const string SINGLE_COMPARISON_DISPLAYED_CHANGES_HINT = "SingleComparisonDisplayedChangesHint";

        #region Constructor                                                                                                           
        public SingleComparisonDialogDataSource(SettingsBase settings)
            : base(settings)
        { }
        #endregion


        protected override FacetViewProperty CreateFacetViewProperty(GroupItem item, GroupDefinition group)
        {
            // The getter runs each time the property is read, so the changes are recomputed per
            // proxy and token rather than captured when the property is created.
            Func<ProxyBase, ContextToken, Object> getter =
                (p, t) =>
                {
                    IEnumerable<Change> changes = GetChanges(t, p);
                    String changesMask = FrameworkServicesLocalizationUtility.AsLocalizable(SINGLE_COMPARISON_DISPLAYED_CHANGES_HINT).GetLocalizedDisplayName(
                        Context.Storage, ExternalServices.GetDataCulture(), CultureVariant.Standard);

                    // Null covers shapes without a counterpart and empty covers counterparts with
                    // no differences; both show the bare hint.
                    return changes == null || changes.IsEmpty()
                        ? changesMask
                        : FormatUtility.Format(changes, changesMask);
                };

            return new FacetViewProperty(item, getter, null, null, group);
        }


        protected override ContentDefinition GetContentDefinition(IContext context, Facet facet, FacetView facetView, out ViewDefinition viewDefinition)
        {
            ContentDefinition contentDefinition;
            // Both lookups must succeed: a view definition named SingleComparison that also holds
            // a content definition of that name. Otherwise the base lookup runs and overwrites
            // viewDefinition, so the out value always belongs to the returned content.
            return context.Views.ViewDefinitions.TryGetValue(CommonFacetViewNames.SingleComparison, out viewDefinition) &&
                viewDefinition.ContentDefinitions.TryGetValue(CommonFacetViewNames.SingleComparison, out contentDefinition) ? contentDefinition : // use the single comparison view definition if it exists
                base.GetContentDefinition(context, facet, facetView, out viewDefinition);
        }


        protected override Boolean OverrideCanAccess(ContextToken token, ProxyBase proxy)
        {
            // A missing token or proxy denies access instead of throwing, unlike GetChanges.
            if (token == null)
                return false;

            if (proxy == null)
                return false;

            Boolean viewRoleOverriden;
            Role highestRole = StorageUtility.GetHighestRole(token.User, out viewRoleOverriden, Role.Deactivated);
            // Only a plain, non-overridden viewer reaches the reviewer check, and that check
            // replaces the base decision entirely. Every other role goes through
            // base.OverrideCanAccess.
            return highestRole != Role.Viewer || viewRoleOverriden ? // grant read access ...
                base.OverrideCanAccess(token, proxy) : // ... either if user has a "higher role" than the viewer role or if he is overriding this role by a privileged view context token
                IsMaintainedReviewer(token, proxy); // ... or if the user is a maintained reviewer
        }

        /// <summary>
        /// Throws on a null token or proxy. Returns null when there is no defining shape or no
        /// counterpart in the comparison base, and an empty list when all shared properties are
        /// equal.
        /// </summary>
        private IEnumerable<Change> GetChanges(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (proxy == null)
                throw new ArgumentNullException(nameof(proxy));

            if (proxy.DefiningShape == null)
                return null;

            IShape shape = proxy.DefiningShape;
            IDiagram diagram = shape.Diagram;

            // get source diagram
            IDiagram sourceDiagram = token.Context.Behaviours.ReleaseBehaviour.GetComparisonBaseEntity(diagram, token) as IDiagram;
            // Pairs whose key equals their value are skipped below. Only a pair with differing
            // keys whose value is this shape's origin key identifies the source shape.
            Dictionary<String, String> sourceKeyToOriginKeyMapping = sourceDiagram.GetCopySourceOriginKeyToOriginKeyMapping(diagram);

            // FirstOrDefault yields a pair with a null key when no copied entry maps to this
            // shape, so a shape without a counterpart in the comparison base returns null.
            KeyValuePair<String, String> sourceOriginKeyToOriginKeyPair = sourceKeyToOriginKeyMapping.FirstOrDefault(x => x.Key != x.Value && x.Value == shape.OriginKey);
            if (sourceOriginKeyToOriginKeyPair.Key == null)
                return null;
            // The pair's key is the origin key of the shape in the comparison base.
            IShape sourceShape = token.Context.Storage.LoadByOriginKey<IShape>(sourceOriginKeyToOriginKeyPair.Key);

            // A key that no longer loads from storage also gives null rather than an empty list.
            if (sourceShape == null)
                return null;

            // get both proxies used for change calculation
            ProxyBase sourceProxy = ProxyBase.Get(token.Context, sourceShape.Item, sourceShape);

            // ignore read-only flags for the comparison data source represented by both facet views
            IFacetViewDataSource laterDataSource = Facet.Type.FacetViews[CommonFacetViewNames.Detail].DataSource;
            // The token is built from the inside out. It starts as an Editor-role token on the
            // Detail facet view, is made privileged, is bound to the Detail view, and finally gets
            // extended filters for the source proxy. Both property reads below use this token, so
            // they do not depend on the caller's own role.
            ContextToken proxyDetailViewOnlyRequiresReadGrantsToken = ContextToken.CreateContextTokenWithExtendedFilters(
                ContextToken.CreateFacetViewContextToken(
                    ContextToken.CreatePrivilegedContextToken(
                        ContextToken.CreateContextToken(
                            Facet,
                            token.Context,
                            Role.Editor,
                            token.User,
                            Facet.Type.FacetViews[CommonFacetViewNames.Detail],
                            token.CancellationToken)),
                    CommonFacetViewNames.Detail),
                sourceProxy,
                "editor");

            // Keys are compared by GroupItem.Key ignoring case, so items from different
            // configuration instances with the same key match. ToDictionary throws if two
            // properties share such a key.
            Dictionary<GroupItem, FacetViewProperty> currentProperties = laterDataSource.GetProperties(proxyDetailViewOnlyRequiresReadGrantsToken).ToDictionary(p => p.GroupItem,
                GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));

            // Restricted to keys present in currentProperties, so only properties visible on both
            // sides are compared.
            Dictionary<GroupItem, FacetViewProperty> previousProperties =
                proxyDetailViewOnlyRequiresReadGrantsToken.FacetView.DataSource.GetProperties(proxyDetailViewOnlyRequiresReadGrantsToken).Where(
                    p => currentProperties.ContainsKey(p.GroupItem)).ToDictionary(p => p.GroupItem,
                    GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));

            CultureInfo contentDataCulture = ExternalServices.GetDataCulture();

            List<Change> singleComparisonChanges = new List<Change>();

            foreach (KeyValuePair<GroupItem, FacetViewProperty> kvp in currentProperties)
            {
                if (!previousProperties.ContainsKey(kvp.Key))
                    continue;

                Object current;
                Object previous;

                FacetViewProperty currentProperty = kvp.Value;
                FacetViewProperty previousProperty = previousProperties[kvp.Key];

                IAttributeType attributeType;
                // The return value is ignored, so attributeType may stay null for non-attribute
                // items and is passed to Localize as is.
                MethodHelper.TryGetAttributeType(proxyDetailViewOnlyRequiresReadGrantsToken.Context.Method, kvp.Key.Key, out attributeType);
                // Previous comes from the source proxy and current from the given proxy. Both are
                // localized against sourceProxy in the data culture so that they compare in the
                // same form.
                previous = FormatUtility.Localize(sourceProxy, attributeType, contentDataCulture, previousProperty.Getter(sourceProxy, proxyDetailViewOnlyRequiresReadGrantsToken));
                current = FormatUtility.Localize(sourceProxy, attributeType, contentDataCulture, currentProperty.Getter(proxy, proxyDetailViewOnlyRequiresReadGrantsToken));

                if (current == null && previous == null)
                    continue;

                // Equals is called on whichever side is not null. For example, current null and
                // previous "A" calls "A".Equals(null), which is false, so the pair counts as a
                // change.
                if (current != null ? current.Equals(previous) : previous.Equals(current))
                    continue;

                // Looks the item up again by case-insensitive key and falls back to kvp.Key when
                // nothing matches.
                GroupItem currentChangeGroupItem =
                    previousProperties.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Key.Key, kvp.Key.Key)).Key ?? kvp.Key; // need to use the current group item, as this contains the latest localization and configuration

                RelatedContext relatedContext = current as RelatedContext;
                // Related contexts are diffed as sets of proxies, which are reported as title
                // lists sorted alphabetically.
                if (relatedContext != null)
                {
                    IEnumerable<ProxyBase> unchanged;
                    IEnumerable<ProxyBase> added;
                    IEnumerable<ProxyBase> removed;

                    // Previous is passed before current in this call.
                    FormatUtility.GetRelatedContextChanges(proxyDetailViewOnlyRequiresReadGrantsToken, sourceProxy, proxy, previous as RelatedContext, relatedContext, out unchanged, out added, out removed);

                    RelatedContextChange change =
                        new RelatedContextChange
                        {
                            Name = currentChangeGroupItem.GetLocalizedDisplayName(proxyDetailViewOnlyRequiresReadGrantsToken.Context.Storage, contentDataCulture, CultureVariant.Standard),

                            Unchanged = unchanged.Select(i => relatedContext.Configuration.GetRelatedTitle(proxyDetailViewOnlyRequiresReadGrantsToken, i)).OrderBy(i => i).ToList(),
                            Added = added.Select(i => relatedContext.Configuration.GetRelatedTitle(proxyDetailViewOnlyRequiresReadGrantsToken, i)).OrderBy(i => i).ToList(),
                            Removed = removed.Select(i => relatedContext.Configuration.GetRelatedTitle(proxyDetailViewOnlyRequiresReadGrantsToken, i)).OrderBy(i => i).ToList()
                        };

                    singleComparisonChanges.Add(change);
                }
                else if (previous is LinksValue || current is LinksValue)
                {
                    IEnumerable<String> unchanged;
                    IEnumerable<String> added;
                    IEnumerable<String> removed;

                    // Links come back as strings, so they are only sorted and not resolved to
                    // titles. The argument order here is current before previous.
                    FormatUtility.GetLinksValueChanges(proxyDetailViewOnlyRequiresReadGrantsToken, sourceProxy, proxy, (LinksValue)current, (LinksValue)previous,
                        out unchanged, out added, out removed);

                    RelatedContextChange change =
                        new RelatedContextChange
                        {
                            Name = currentChangeGroupItem.GetLocalizedDisplayName(
                                proxyDetailViewOnlyRequiresReadGrantsToken.Context.Storage, contentDataCulture, CultureVariant.Standard),

                            Unchanged = unchanged.OrderBy(i => i).ToList(),
                            Added = added.OrderBy(i => i).ToList(),
                            Removed = removed.OrderBy(i => i).ToList()
                        };

                    singleComparisonChanges.Add(change);
                }
                else
                {
                    // Every other difference keeps the localized objects themselves, so
                    // FormatUtility.Format decides how they are displayed.
                    AttributeValueChange change = new AttributeValueChange
                    {
                        Name = currentChangeGroupItem.GetLocalizedDisplayName(proxyDetailViewOnlyRequiresReadGrantsToken.Context.Storage, contentDataCulture, CultureVariant.Standard),
                        CurrentValue = current,
                        PreviousValue = previous
                    };

                    singleComparisonChanges.Add(change);
                }
            }

            return singleComparisonChanges;
        }

        /// <summary>
        /// True when the user's origin key is among the ATX_REVIEWER related entities of the
        /// element itself, or else of its diagram. The diagram is taken from the hierarchical shape
        /// first and from the defining shape second.
        /// </summary>
        private Boolean IsMaintainedReviewer(ContextToken token, ProxyBase proxy)
        {
            if (RelatedEntitiesContext.GetOriginKeys(proxy.PrimaryEntity, "ATX_REVIEWER", CultureInfo.InvariantCulture).Contains(token.User.OriginKey))
                return true;

            IDiagram sourceDiagram = proxy.HierarchicalShape?.Diagram ?? proxy.DefiningShape?.Diagram;
            // Without any shape there is no diagram to check, so only element-level reviewers
            // count.
            if (sourceDiagram == null)
                return false;

            return RelatedEntitiesContext.GetOriginKeys(sourceDiagram, "ATX_REVIEWER", CultureInfo.InvariantCulture).Contains(token.User.OriginKey);
        }
    }
}
