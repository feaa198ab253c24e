/*
 * Lists the items related to a proxy and lets them be removed. It does this by reading a
 * RelatedContext from a configured property of another facet view. GetRelatedContext resolves that
 * facet view and invokes the property's getter. The returned context's Configuration supplies the
 * items (Get), the removal operation and the grouping mode. DetermineContextProxy finds the
 * diagram or entity an item sits in, and Remove and CanRemoveInternal ask for the context again
 * with that proxy. Groups are the base groups if any exist; otherwise they are a fixed name/type
 * group plus groups copied from the related facet's view, whose values are read from each item's
 * diagram.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;


namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Read-only with respect to hierarchy: items are supplied and removed through the
    /// RelatedContext, not stored by this class.
    /// </summary>
    public class RelatedDataSource : FacetViewDataSourceBase
    {
        #region Constructors
        public RelatedDataSource(SettingsBase settings)
            : base(settings)
        {
            // Missing settings leave the property and related facet null, while the facet view
            // falls back to "Detail"; GetRelatedContext uses the first two on every call.
            this._propertyName = settings.TryGetValue("SelectionProperty", out var configValue) ? configValue.Value : null;
            this._facetView = settings.TryGetValue("SelectionFacetView", out configValue) ? configValue.Value : "Detail";
            this._relatedFacet = settings.TryGetValue("RelatedFacet", out configValue) ? configValue.Value : null;

            // Definition and reference share the key "RelatedProcesses" so the properties built in
            // CreateFacetViewProperties belong to the group yielded in CreateGroups.
            this._groupDef = new GroupDefinition { Key = "RelatedProcesses" };
            this._groupRef = new GroupRef { Key = "RelatedProcesses" };
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The shape is taken from DefiningShape, then RelationEntity when it is an IShape, then
        /// HierarchicalShape; with no diagram the result is null, which makes CanRemoveInternal
        /// return false.
        /// </summary>
        private static ProxyBase DetermineContextProxy(ContextToken token, ProxyBase relatedProxy, RelatedContext relatedContext)
        {
            var shape = relatedProxy.DefiningShape ?? relatedProxy.RelationEntity as IShape ?? relatedProxy.HierarchicalShape;
            var diagram = shape?.Diagram;

            if (diagram == null)
                return null;

            IEntity result = null;
            IEntity assocEntity = null;
            // An association diagram's own entity takes precedence over any relation filter
            // lookup.
            if (diagram.IsAssociationDiagram())
            {
                diagram.TryGetEntityFromAssociationDiagram(out assocEntity);
            }

            if (assocEntity != null)
            {
                return ProxyBase.Get(token.Context, assocEntity);
            }

            // True when relatedContext is null (null != false) or its filters are empty; either
            // way the diagram itself is the context.
            if (relatedContext?.Configuration.RelationFilters.IsEmpty() != false)
            {
                return ProxyBase.Get(token.Context, diagram);
            }

            var ownerShapes = shape.GetSourceShapes().ToList();
            var containerShapes = shape.GetTargetShapes().ToList();

            // Two hops backwards: first a source shape whose item type is a filter key, then that
            // shape's own first source, e.g. item <- relation shape of a filtered type <- owner,
            // giving the owner.
            var relatedItem = ownerShapes.Where(s => relatedContext.Configuration.RelationFilters.ContainsKey(s.Item.Type)).SelectMany(s => s.GetSourceShapes()).FirstOrDefault()?.Item;

            if (relatedItem == null)
            {
                // Only tried when no owner was found; the same two hops are taken forwards through
                // target shapes.
                relatedItem = containerShapes.Where(s => relatedContext.Configuration.RelationFilters.ContainsKey(s.Item.Type)).SelectMany(s => s.GetTargetShapes()).FirstOrDefault()?.Item;
            }

            result = relatedItem;
            return result == null ? ProxyBase.Get(token.Context, diagram) : ProxyBase.Get(token.Context, result);
        }

        /// <summary>
        /// Root proxies are the same items as for the given proxy, passed through the base filter
        /// with no view filter.
        /// </summary>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            return Filter(GetProxies(token, proxy, paging), token, null);
        }
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            ValidateToken(token, false, false);

            var workflowableToRemove = proxy;
            // The item's own context is used only to locate its diagram or owner; the context that
            // performs removal is then resolved for that proxy.
            var contextProxy = DetermineContextProxy(token, workflowableToRemove, GetRelatedContext(token, proxy));

            //Removal of workflow
            var result = GetRelatedContext(token, contextProxy)?.Configuration.Remove(token, contextProxy, workflowableToRemove);
            // A null context or null operation result counts as Error, so only an explicit Success
            // yields true.
            return (result?.Type ?? OperationResultType.Error) == OperationResultType.Success;

        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Related items are never re-parented through this data source.
        /// </summary>
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }
        /// <summary>
        /// A base veto (false) is final; a base true or null still requires a resolvable context
        /// proxy whose RelatedContext allows removal, and any missing piece gives false.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            var baseResult = base.CanRemoveInternal(token, proxy);
            if (baseResult == false)
                return false;

            var relatedProxy = DetermineContextProxy(token, proxy, GetRelatedContext(token, proxy));
            if (relatedProxy == null)
                return false;

            var context = GetRelatedContext(token, relatedProxy);
            return context?.CanRemove ?? false;
        }
        protected override IEnumerable<FacetViewGroup> CreateGroups()
        {
            //----The default create groups of FacetViewDataSourceBase Groups
            var baseGroups = base.CreateGroups();
            // When the base defines groups they are used alone and none of the groups below are
            // added.
            if (baseGroups.IsNotEmpty())
            {
                foreach (var g in baseGroups)
                {
                    yield return g;
                }
                yield break;
            }

            //----A real group for the related proccesses og the entity
            yield return new FacetViewGroup(this.CreateFacetViewProperties(), this._groupDef, this._groupRef);

            //----Groups of the related facetview, includes the+Add functionality
            if (!string.IsNullOrWhiteSpace(this._relatedFacet) && Context.Rules.Facets.TryGetValue(this._relatedFacet, out var relatedFacet))
            {
                // The first grid view in the facet type's order is preferred; only if none exists
                // is the facet's default view used.
                var defaultFacetView = relatedFacet.Type.OrderedFacetViews.FirstOrDefault(v => v.Type == FacetViewType.Grid) ?? relatedFacet.DefaultFacetView;

                if (Context.Views.ViewDefinitions.TryGetValue(defaultFacetView.Key, out var viewDefinition))
                {
                    var contentDefinition = viewDefinition.FindContentDefinition(relatedFacet.Type.Name);
                    // Each ordered group entry is resolved to its definition by key; an entry that
                    // is itself a GroupDefinition gets no reference, otherwise the entry is the
                    // reference. Every item becomes a read-only property whose value comes from
                    // the item's group parent, and a missing content definition yields no groups.
                    var parentgroups = contentDefinition?.OrderedGroups.CheckNull()
                        .Select(g => new { Group = contentDefinition.Groups[g.Key], GroupRef = g is GroupDefinition ? null : g })
                        .Select(g => new FacetViewGroup(g.Group.OrderedItems.Select(i => new FacetViewProperty(
                                                              new CustomItem(i.TextKey) { Key = i.Key },
                                                              (p, t) => this.GetGroupParentAttributeValue(t, p, i),
                                                              setter: null, isEmptyCheck: null, group: g.Group)),
                                                        g.Group,
                                                        g.GroupRef)) ?? Enumerable.Empty<FacetViewGroup>();
                    foreach (var parentgroup in parentgroups)
                    {
                        yield return parentgroup;
                    }
                }
            }
        }
        /// <summary>
        /// The configuration returns all items at once, so paging only reports on page 1 and blanks
        /// later pages.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            ValidateToken(token, false, false);

            var result = GetRelatedContext(token, proxy)?.Configuration.Get(token, proxy) ?? Enumerable.Empty<ProxyBase>();

            if (paging != null)
            {
                if (paging.Page > 1)
                {
                    paging.HasProbablyMorePages = false;
                    return Enumerable.Empty<ProxyBase>();
                }

                // Example: PageSize 50 and 60 items on page 1 sets HasProbablyMorePages to true
                // but still returns all 60; page 2 returns nothing. Count() enumerates the
                // sequence once here and the caller enumerates it again.
                paging.HasProbablyMorePages = result.Count() > paging.PageSize;
            }

            return result;
        }
        /// <summary>
        /// An invalid token, a blank id or an id with no stored entity under that origin key all
        /// give null rather than an exception.
        /// </summary>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token, false, false))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            var entity = Context.Storage.LoadByOriginKey<IEntity>(id);
            if (entity == null)
            {
                return null;
            }

            return ProxyBase.Get(token.Context, entity);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Both properties are read-only: the item's name and its element type's display name
        /// localized to the data culture, empty when there is no element type.
        /// </summary>
        private IEnumerable<FacetViewProperty> CreateFacetViewProperties()
        {
            yield return new FacetViewProperty(
                       new CustomItem("Views.ApplicationAttribute.RelatedName") { Key = "RelatedName" },
                            (p, t) => p.Name,
                            setter: null, isEmptyCheck: null, group: this._groupDef);

            yield return new FacetViewProperty(
                new CustomItem("Views.ApplicationAttribute.RelatedType") { Key = "RelatedType" },
                    (p, t) => p.ElementType?.GetLocalizedDisplayName(Context.Storage, ExternalServices.GetDataCulture()),
                    setter: null, isEmptyCheck: null, group: this._groupDef);

        }
        private readonly GroupDefinition _groupDef;
        private readonly GroupRef _groupRef;

        /// <summary>
        /// Values are read from the diagram returned by GetGroupParent, not from the item, so
        /// without a diagram grouping every column is null.
        /// </summary>
        private object GetGroupParentAttributeValue(ContextToken token, ProxyBase proxy, GroupItem item)
        {
            proxy = this.GetGroupParent(token, proxy);
            if (proxy == null || item == null)
            {
                return null;
            }

            // Only attribute items with a known attribute type get typed formatting; anything else
            // falls through to the raw value lookup.
            if (item is Attribute attr && this.Context.Method.TryGetAttributeType(item.Key, out var attributeType))
            {
                if (attributeType.DataType == AttributeDataType.CombinedValue)
                {
                    // Combined values are returned raw, never null, with an empty CombinedValue
                    // standing in for a missing one.
                    return proxy.GetAttributeValue(item.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()) ?? new CombinedValue();
                }
                else if (attributeType.DataType.In(AttributeDataType.SelectionValue, AttributeDataType.MultiSelectionValue))
                {
                    // Selection values get display text without length truncation; other
                    // attributes also honour the item's plain-text flag.
                    return proxy.PrimaryEntity.GetAttributeValueForDisplay(item.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture(), maxLength: int.MaxValue);
                }
                return proxy.PrimaryEntity.GetAttributeValueForDisplay(item.Key, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture(), asPlainText: attr.AsPlainText, maxLength: int.MaxValue);
            }
            return proxy.GetAttributeValue(item.Key);
        }
        private readonly string _facetView;
        private readonly string _propertyName;
        private readonly string _relatedFacet;

        /// <summary>
        /// Resolves the configured facet view, fetches the configured property with filters
        /// extended by the proxy, and casts the getter's result; a missing property, a missing
        /// getter or a non-RelatedContext result all give null.
        /// </summary>
        private RelatedContext GetRelatedContext(ContextToken token, ProxyBase proxy)
        {
            var facetViewToken = ContextToken.CreateFacetViewContextToken(token, this._facetView);
            var property = facetViewToken.FacetView.DataSource.GetProperty(ContextToken.CreateContextTokenWithExtendedFilters(facetViewToken, proxy), this._propertyName);
            if (property == null)
            {
                return null;
            }

            return property.Getter?.Invoke(proxy, facetViewToken) as RelatedContext;
        }

        /// <summary>
        /// A null token, proxy or context gives null.
        /// </summary>
        private ProxyBase GetGroupParent(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }

            if (proxy == null)
            {
                return null;
            }

            var context = this.GetRelatedContext(token, proxy);
            if (context == null)
            {
                return null;
            }

            // The null-conditional comparison is false for other configuration types, so only a
            // ConnectedItemsContext grouped by diagram enters this branch.
            var configGroupByDiagram = (context.Configuration as ConnectedItemsContext)?.GroupBy == ConnectedItemsContext.GroupMode.Diagram;
            if (configGroupByDiagram)
            {
                // The hierarchical shape's diagram is preferred over the defining shape's; with
                // neither shape the next check is tried.
                if (proxy.HierarchicalShape != null)
                {
                    return ProxyBase.Get(token.Context, proxy.HierarchicalShape.Diagram);
                }
                else if (proxy.DefiningShape != null)
                {
                    return ProxyBase.Get(token.Context, proxy.DefiningShape.Diagram);
                }
            }

            // Same rule for RelatedEntitiesContext; any other configuration or grouping mode ends
            // in null.
            var contextGroupByDiagram = (context.Configuration as RelatedEntitiesContext)?.GroupBy == RelatedEntitiesContext.GroupMode.Diagram;
            if (contextGroupByDiagram)
            {
                if (proxy.HierarchicalShape != null)
                {
                    return ProxyBase.Get(token.Context, proxy.HierarchicalShape.Diagram);
                }
                else if (proxy.DefiningShape != null)
                {
                    return ProxyBase.Get(token.Context, proxy.DefiningShape.Diagram);
                }
            }

            return null;
        }
        #endregion
    }
}
