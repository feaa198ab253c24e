/*
 * Walks an entity and its descendants through a facet view and writes an ordering attribute on
 * each element. The facet, the facet view and an optional child element type filter come from the
 * action settings at construction. At execution, a missing facet falls back to the facet
 * determined for the entity, and a missing view falls back to that facet's default view. The walk
 * runs under an administrator-role context token created for each execution.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    internal class FixateSortOrderAction : WorkflowActionBase
    {
        private readonly HashSet<string> _childElementTypes;
        private readonly Facet _facet;
        private readonly FacetView _facetView;

        public FixateSortOrderAction(IContext context, WorkflowActionSettings settings)
            : base(settings)
        {
            // The facet and view names are read from the settings keys Facet and FacetView; the
            // same out variable is reused for every lookup.
            var facetName = settings.TryGetValue("Facet", out var facetNameAsObj) ? facetNameAsObj.Value : null;
            var facetViewName = settings.TryGetValue("FacetView", out facetNameAsObj) ? facetNameAsObj.Value : null;

            _facet = !string.IsNullOrEmpty(facetName)
                ? context.Rules.Facets.GetValue(facetName)
                : null;
            // A view name is resolved only when a facet was configured, because it is looked up
            // among that facet type's views.
            _facetView = _facet != null && !string.IsNullOrEmpty(facetViewName) 
                ? _facet.Type.FacetViews.GetValue(facetViewName)
                : null;

            // Null means no filter, so every child returned by the data source is recursed into.
            _childElementTypes = settings.TryGetValue("ChildElementTypes", out facetNameAsObj)
                ? facetNameAsObj.SplitValueToHashSet()
                : null;
        }

        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity,
            IUser user, ReleaseCycleTransition transition)
        {
            // Returns false without writing anything when no facet can be found, either from the
            // settings or from the entity.
            var facet = _facet ?? context.Rules.DetermineFacet(entity);
            if (facet == null) return false;
           
            var facetView = _facetView ?? facet.DefaultFacetView;
            if (facetView == null) return false;

            var contextToken = ContextToken.CreateContextToken(
                facet, context, Role.Administrator, user, facetView, CancellationToken.None);

            var proxy = BusinessObjects.ProxyBase.Get(context, entity);
            SetOrderingAttributesRecursive(proxy, contextToken, facetView);

            return true;
        }

        private void SetOrderingAttributesRecursive(
            BusinessObjects.ProxyBase proxy, ContextToken token, FacetView facetView)
        {
            // A node's own ordering attribute is set before its children are fetched, so each
            // parent is written before its descendants.
            EntityHelper.SetOrderingAttribute(token, proxy, null);
            // When a filter is configured, a child whose element type is null never passes. A
            // skipped child's whole subtree is skipped with it.
            var children = facetView.DataSource.GetProxies(token, proxy)
                .Where(p => _childElementTypes == null || (p.ElementType?.Name.In(_childElementTypes) ?? false));
            foreach (var child in children)
            {
                SetOrderingAttributesRecursive(child, token, facetView);
            }
        }

        #endregion
    }
}
