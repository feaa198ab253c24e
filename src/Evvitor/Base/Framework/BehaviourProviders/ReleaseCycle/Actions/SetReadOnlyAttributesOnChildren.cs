/*
 * Applies configured read-only and not-deletable flags to the items below an entity, as seen
 * through a facet view's data source, during a release-cycle transition. The constructor resolves
 * an optional fixed facet and facet view, an optional set of element type names, and the flag
 * values from the settings. Execute falls back to the facet determined for the entity and that
 * facet's default view, builds a context token, and walks the data source's proxy tree downward
 * from the entity. Only proxies whose element type is in the configured set are written and
 * descended into; with no set configured, every proxy is.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class SetReadOnlyAttributesOnChildren :WorkflowActionBase
    {
        /// <summary>
        /// Null when the setting is absent, which turns off filtering by element type.
        /// </summary>
        private readonly HashSet<string> _childElementTypes;
        private readonly Facet _facet;

        private readonly FacetView _facetView;

        private readonly bool _isNotDeletable;

        private readonly ReadOnlyCollectionContext _readOnlyCollectionContext;

        private readonly ReadOnlyContext _readOnlyContext;

        public SetReadOnlyAttributesOnChildren(IContext context, WorkflowActionSettings settings) : base(settings)
        {
            string facetName, facetViewName;
            facetName = settings.TryGetValue("Facet", out var setting) ? setting.Value : null;
            facetViewName = settings.TryGetValue("FacetView", out setting) ? setting.Value : null;

            _facet = !string.IsNullOrEmpty(facetName) ? context.Rules.Facets.GetValue(facetName) : null;
            // A facet view name is used only when the facet itself is configured, so a FacetView
            // setting on its own is ignored.
            _facetView = (_facet != null) && !string.IsNullOrEmpty(facetViewName) ? _facet.Type.FacetViews.GetValue(facetViewName) : null;

            _childElementTypes = settings.TryGetValue("ChildElementTypes", out setting) ? setting.SplitValueToHashSet() : null;

            // Missing flag settings default to the strictest values: both contexts All, and
            // not-deletable true.
            _readOnlyContext = settings.TryGetValue("ReadOnlyContext", out setting) ? setting.ValueToEnum<ReadOnlyContext>() : ReadOnlyContext.All;
            _readOnlyCollectionContext = settings.TryGetValue("ReadOnlyCollectionContext", out setting) ? setting.ValueToEnum<ReadOnlyCollectionContext>() : ReadOnlyCollectionContext.All;
            _isNotDeletable = !settings.TryGetValue("IsNotDeletable", out setting) || setting.ValueToBool();
        }


        public override bool Execute(
            IContext context,
            IEntity entity,
            IEntity parentEntity,
            IUser user,
            ReleaseCycleTransition transition)
        {
            var facet = _facet ?? context.Rules.DetermineFacet(entity);
            if (facet == null)
            {
                return false;
            }

            var facetView = _facetView ?? facet.DefaultFacetView;
            if (facetView == null)
            {
                return false;
            }

            // The token carries the administrator role together with the acting user and the
            // chosen view, and the same token is reused at every level of the walk.
            var token = ContextToken.CreateContextToken(facet, context, Role.Administrator, user, facetView);
            // The entity's own proxy is the starting point. Only the proxies the data source
            // returns for it are written, not that proxy itself.
            IEnumerable<ProxyBase> proxies = facetView.DataSource.GetProxies(token, ProxyBase.Get(context, entity));
            proxies = proxies.Where(p =>
                _childElementTypes == null || (p.ElementType != null && p.ElementType.Name.In(_childElementTypes)));

            SetValuesToProxies(proxies, token, facetView);
            return true;
        }

        /// <summary>
        /// Works depth-first: each proxy is written before its own filtered children are fetched
        /// and written. No visited proxies are tracked, so the walk ends where the data source
        /// returns no more children.
        /// </summary>
        private void SetValuesToProxies(IEnumerable<ProxyBase> proxies, ContextToken token, FacetView facetView)
        {
            foreach (var proxy in proxies)
            {
                proxy.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, _readOnlyContext);
                proxy.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, _readOnlyCollectionContext);
                proxy.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, _isNotDeletable);
                
                // A child of a non-matching type is neither written nor descended into, so
                // matching items below it are never reached.
                var childrenProxies = facetView.DataSource.GetProxies(token, proxy).Where(p =>
                    _childElementTypes == null || (p.ElementType != null && p.ElementType.Name.In(_childElementTypes)));

                SetValuesToProxies(childrenProxies, token, facetView);
            }
        }
    }
}
