/*
 * Abstract base for search grids whose rows are search entries. Insert creates an element holding
 * the pasted text as its search expression, while copy and remove are refused and every row
 * reports read-only. FilterElementType decides which element types are offered as filters, using
 * the search configuration and the rule set. OnInitialized must run first, because it loads that
 * configuration and the index attributes. ValidateSelection moves a selection to the facet that
 * actually holds the context item, keeping the facet view key where the new facet type defines it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Simple grid, which is used to search profiles, diagrams and items.
    /// It allows the user to paste profile, diagram or item attributes
    /// and search the profiles, diagram or items by these attributes.
    /// </summary>
    public abstract class SearchDataSourceBase : GridDataSource
    {
        /// <summary>
        /// Assigned only in OnInitialized, and FilterElementType reads its exclusion lists, so
        /// filtering before initialization finds it null.
        /// </summary>
        SearchConfig _searchConfig;

        protected SearchDataSourceBase(SettingsBase settings)
            : base(settings)
        {
        }

        public override bool MapToEditorMode
        {
            get { return false; }
        }

        protected override PermissionType RequiredInsertPermission
        {
            get { return PermissionType.None; }
        }

        /// <summary>
        /// Set once in OnInitialized from the overridable GetIndexAttributes, after passing through
        /// CheckNull.
        /// </summary>
        protected IEnumerable<IndexAttribute> SearchAttributes { get; private set; }

        public override IEnumerable<ElementType> GetAllFilterableElementTypes(ContextToken token)
        {
            return token.Context.RuleSet.ElementTypes.Values
                .Where(e => FilterElementType(e))
                .OrderBy(e => e.GetLocalizedDisplayName(token.Context.Storage));
        }

        public override IEnumerable<ElementType> GetFilterableElementTypes(ContextToken token, string filterText)
        {
            // Blank or whitespace-only text falls back to the initial list, which leaves out types
            // that navigate to a diagram on search.
            if (string.IsNullOrWhiteSpace(filterText))
                return GetInitialFilterableElementTypes(token);

            // Each display name is computed once per type and matched as a case-insensitive
            // substring, so "proc" matches both "Process" and "Subprocess".
            return token.Context.RuleSet.ElementTypes.Values
                .Where(t => FilterElementType(t))
                .Select(e => new { ElementType = e, DisplayName = e.GetLocalizedDisplayName(token.Context.Storage) })
                .Where(e => e.DisplayName.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => e.DisplayName)
                .Select(e => e.ElementType);
        }

        public override IEnumerable<ElementType> GetInitialFilterableElementTypes(ContextToken token)
        {
            return GetAllFilterableElementTypes(token).Where(e => !e.NavigateToDiagramOnSearch);
        }

        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            return GetProxies(token, proxy, paging);
        }

        /// <summary>
        /// Explicit sorting wins. With only a filter, the facet view's own ordering is used. With
        /// neither, the paged overload that takes no sorting or filter is called.
        /// </summary>
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
            if (sorting.IsNotEmpty())
                return GetProxies(token, proxy, paging, sorting, filter);

            if (filter != null)
                return GetProxies(token, proxy, paging, token.FacetView.OrderBy, filter);

            return GetRootProxies(token, proxy, paging);
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // Only types listed under the "ALL" key are accepted. A missing key, an unlisted type
            // or a type absent from the facet's element types returns null rather than throwing.
            var types = GetInsertableStaticTypesInternal(token, false, false);

            IEnumerable<IType> staticTypes;
            if (!types.TryGetValue("ALL", out staticTypes))
                return null;

            if (!staticTypes.Any(t => t.Key == type))
                return null;

            using (var ts = new TransactionScope(token.Context.Storage))
            {
                // This early return happens inside the scope and before Commit.
                ElementType elementType;
                if (!Facet.Type.ElementTypes.TryGetValue(type, out elementType))
                    return null;

                //create entry criteria
                var item = ProxyBase.Create(token.Context, elementType);
                // The title becomes the search expression. The second attribute records, in
                // invariant culture, whether the request came from the external viewer.
                item.SetAttributeValue("ATX_SEARCH_EXPRESSION", title);
                item.SetAttributeValue("application/x-attribute.is-external-viewer-search", CultureInfo.InvariantCulture, ExternalViewerSearchDataSource.IsExternalViewerSearch(token));

                ts.Commit();

                return item;
            }
        }

        /// <summary>
        /// Searches are per definition readonly.
        /// </summary>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        public override FacetViewSelection ValidateSelection(FacetViewSelection selection)
        {
            // The base result is what the later checks inspect and what is returned whenever no
            // facet switch is needed.
            selection = base.ValidateSelection(selection);

            var item = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);
            if (item == null)
            {
                //the context item might not be loaded in case the selection came from a route
                //in that case we can't check if we need to switch facets
                return selection;
            }

            var facet = selection.Token.Context.Rules.DetermineFacet(item);

            //if we couldn't determine the corresponding facet validation is not possible -> unchanged selection
            if (facet == null)
                return selection;

            //no mismatch - do nothing
            if (facet.Equals(selection.Facet))
                return selection;

            //since do determine the corresponding facet we can evaluate the facet view with the same key
            FacetView definedFacetView;
            FacetView newFacetView;
            // The view with the same key is reused when the new facet type defines it. Otherwise
            // the facet type's default view is used, then the facet's default view.
            if (!facet.Type.FacetViews.TryGetValue(selection.FacetView.Key, out definedFacetView))
                newFacetView = facet.Type.DefaultView ?? facet.DefaultFacetView;
            else
                newFacetView = definedFacetView;

            FacetView viewToUse = newFacetView;

            // The new token keeps context, role, user and cancellation but carries the determined
            // facet and view. The fourth argument is passed as null instead of being copied.
            return new FacetViewSelection(
                new ContextToken(selection.Token.Context, selection.Token.Role, selection.Token.User, facet, viewToUse, selection.Token.CancellationToken),
                selection.ContextKey,
                selection.SelectionKey,
                null,
                selection.VersionKey,
                selection.SelectionKeys);
        }

        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            // Moving an entry needs a valid token, a proxy, approval from CanChangeParent and a
            // privileged user. A null user counts as not privileged.
            if (!TryValidateToken(token, true, false))
                return false;

            if (proxy == null)
                return false;

            if (!CanChangeParent(token, proxy))
                return false;

            return token.User?.IsPrivileged ?? false;
        }

        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            return true;
        }

        protected override bool CanInsertValidate(ContextToken token)
        {
            return true;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected bool FilterElementType(ElementType t)
        {
            if (t == null)
                return false;

            // Types without a facet type skip all three facet checks, so only the name-based and
            // mapped-entity checks can reject them.
            if (t.FacetType != null && _searchConfig.ExcludedFacets.ContainsKey(t.FacetType.Name))
                return false;

            if (t.FacetType != null && !Context.RuleSet.FacetTypes.ContainsKey(t.FacetType.Name))
                return false;

            if (Context.RuleSet.IsRootElementOnlyElementType(t.Name))
                return false;

            if (_searchConfig.ExcludedElementTypes.ContainsKey(t.Name))
                return false;

            if (t.FacetType != null && t.FacetType.Kind != FacetTypeKind.Business)
                return false;

            if (Context.Behaviours.ReleaseBehaviour.IsContainer(t.GetPrimaryMappedEntityType(Context).Name))
                return false;

            // A mapped entity that is not an item type skips the kind check. An item type passes
            // only if its default kind is OBJ.
            var itemType = t.GetPrimaryMappedEntityType(Context) as IItemType;
            if (itemType != null && itemType.DefaultKind != ItemKind.OBJ)
                return false;

            return true;
        }

        protected virtual IEnumerable<ElementType> GetFilterableElementTypes()
        {
            return Context.RuleSet.ElementTypes.Values
                .Where(e => FilterElementType(e))
                .OrderBy(e => e.GetLocalizedDisplayName(Context.Storage));
        }

        protected IEnumerable<string> GetFilterableEntityTypes()
        {
            var releaseBehaviour = Context.Behaviours.ReleaseBehaviour;

            // The result is the mapped entity type names, with duplicates removed by the method's
            // entry comparer and release containers dropped.
            return GetFilterableElementTypes()
                .Where(FilterElementType)
                .Select(e => e.PrimaryMapping.EntityTypeString)
                .Distinct(Context.Method.MethodEntryComparer)
                .Where(t => !releaseBehaviour.IsContainer(t));
        }

        /// <summary>
        /// Prefilter source grid data and apply search config.
        /// </summary>
        protected virtual IEnumerable<IndexAttribute> GetIndexAttributes(SearchConfig searchConfig)
        {
            return searchConfig.OrderedIndexAttributes;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Must be assigned before SearchAttributes and any element-type filtering, both of
            // which depend on it.
            _searchConfig = Context.Configuration.Search;

            SearchAttributes = GetIndexAttributes(_searchConfig).CheckNull();
        }
    }
}
