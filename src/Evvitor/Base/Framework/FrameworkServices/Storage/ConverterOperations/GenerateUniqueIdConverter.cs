/*
 * Generates unique IDs through IUniqueIdService for the proxies of selected facets. The
 * constructor gets the service from the service locator and keys the target facets by type name,
 * either the single named facet or every Business facet. The per-entity Run wraps the entity in a
 * proxy and handles it if its facet is targeted. The storage-wide Run walks each facet's default
 * view data source, either page by page or recursively down a hierarchy. Generation always uses an
 * Editor token on the facet's "Detail" view, so facets without that view are skipped. Every path
 * returns false when the service is unavailable and otherwise reports whether any ID was
 * generated.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// This converter will generate the unique id for all proxies in business objects.
    /// Settings: "Facet": specify one facet type name, or empty/null for all business types
    /// </summary>
    public class GenerateUniqueIdConverter : CustomOperationBase
    {
        private readonly IContext                  _context;
        private readonly Dictionary<string, Facet> _facets;
        private readonly IUniqueIdService          _uniqueIdService;

        public GenerateUniqueIdConverter(IContext context, OperationSetting settings)
        {
            _context = context;
            _uniqueIdService = ServiceLocator.Current.GetService<IUniqueIdService>();
            if (settings != null)
            {
                // A Facet name that is not found falls through to the else branch, so all Business
                // facets are targeted, not none.
                _facets = (settings.TryGetValue("Facet", out var keyValueSetting) &&
                           _context.Rules.Facets.TryGetValue(keyValueSetting.Value, out var facet)
                    ? facet.YieldThis()
                    : _context.Rules.Facets.Values.Where(x => x.Type.Kind == FacetTypeKind.Business)).ToDictionary(x => x.Type.Name, x => x);
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (_uniqueIdService == null)
            {
                return false;
            }

            var proxy = ProxyBase.Get(_context, entity);
            // Short-circuiting skips proxies without a facet type or whose facet is not targeted.
            return proxy.FacetType != null && _facets.ContainsKey(proxy.FacetType.Name) && GenerateUniqueIdForProxy(proxy);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_uniqueIdService == null)
            {
                return false;
            }

            var updated = false;
            foreach (var facet in _facets.Values)
            {
                // A facet without a "Detail" view gets no token and is left out of the
                // storage-wide run.
                if (TryGetContextToken(facet.Type?.Name, null, out var token))
                {
                    // The non-short-circuit |= keeps every facet processed even after one has
                    // reported an update.
                    updated |= Run(token, facet, facet.Type.DefaultView);
                }
            }

            return updated;
        }

        private bool GenerateUniqueIdForProxies(IEnumerable<ProxyBase> proxies, ContextToken token)
        {
            var updated = false;
            foreach (var proxy in proxies)
            {
                // Each proxy gets its own token derived from the detail token and extended with
                // filters taken from that proxy.
                var proxyToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy);
                // TryGenerateId runs only when CanGenerateId allows it; |= keeps the loop going
                // over every proxy whatever earlier results were.
                updated |= _uniqueIdService.CanGenerateId(proxy, proxyToken) && _uniqueIdService.TryGenerateId(proxy, proxyToken);
            }

            return updated;
        }

        private bool GenerateUniqueIdForProxy(ProxyBase proxy, IUser user = null)
        {
            if (!TryGetContextToken(proxy.FacetType?.Name, user, out var token)) return false;
            return GenerateUniqueIdForProxies(proxy.YieldThis(), token);
        }

        private bool Run(ContextToken token, Facet facet, FacetView defaultFacetView)
        {
            // Proxies are enumerated through this default-view token built without a user, while
            // IDs are generated with the Detail-view token passed in.
            var defaultViewToken = ContextToken.CreateContextToken(facet, _context, Role.Editor, null, defaultFacetView);
            if (defaultFacetView.DataSource.IsHierarchical)
            {
                return RunHierarchical(token, defaultFacetView, defaultViewToken, defaultFacetView.DataSource.GetRootProxies(defaultViewToken));
            }

            return RunFlat(token, defaultFacetView, defaultViewToken);
        }

        private bool RunFlat(ContextToken token, FacetView defaultFacetView, ContextToken defaultViewToken)
        {
            var updated = false;
            // Pages of 100 are requested starting at page 1, and the loop advances until the
            // paging object no longer signals more pages.
            var paging  = new Paging {Page = 1, PageSize = 100};
            do
            {
                updated |= GenerateUniqueIdForProxies(defaultFacetView.DataSource.GetRootProxies(defaultViewToken, null, paging), token);
                paging.Page++;
            } while (paging.HasProbablyMorePages);

            return updated;
        }

        private bool RunHierarchical(ContextToken detailToken, FacetView defaultFacetView, ContextToken defaultViewToken, IEnumerable<ProxyBase> proxies)
        {
            var updated = false;
            // The current level is handled first, then each proxy's children are fetched from the
            // default view and processed recursively, so the walk is depth-first and ends where
            // GetProxies yields nothing.
            updated |= GenerateUniqueIdForProxies(proxies, detailToken);
            foreach (var proxy in proxies)
            {
                updated |= RunHierarchical(detailToken, defaultFacetView, defaultViewToken, defaultFacetView.DataSource.GetProxies(defaultViewToken, proxy));
            }

            return updated;
        }

        private bool TryGetContextToken(string facetName, IUser user, out ContextToken token)
        {
            token = null;
            if (!_facets.TryGetValue(facetName, out var facet)) return false;
            if (!facet.Type.FacetViews.TryGetValue("Detail", out var detailView)) return false;
            // Without an explicit user, the storage's current user entity is used, or the system
            // user when there is none.
            if (user == null) user = _context.Storage.CurrentUserEntity ?? _context.Storage.GetSystemUser();
            token = ContextToken.CreateContextToken(facet, _context, Role.Editor, user, detailView);
            return true;
        }
    }
}
