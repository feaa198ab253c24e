/*
 * Requests a graphic layout result from the graphic service for process entities that have none
 * yet, and stores it on the entity together with a hash. The entity overload checks in order that
 * the service is connected, that the Processes facet exists and that a context token can be built,
 * then resolves the proxy to work on. It skips entities that already hold ATX_COMPRESSED_LAYOUTS
 * unless ForceRefresh is set, builds the request JSON and saves the result. The storage overload
 * reads every matching entity first, page by page, and then feeds each one to the entity overload,
 * logging those that produced nothing. All settings are read once in the constructor and shared by
 * both overloads.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

public class GetGraphicResultOperation : CustomOperationBase
{
    #region fields

    private const string FACET_NAME_PROCESSES = "Processes";
    private const string GRAPHIC_SERVICE_PRODUCT = "service-graphic";
    private readonly int _batchSize;
    private readonly IContext _context;
    /// <summary>
    /// Null when the EntityTypeStrings setting is absent; it is passed unchanged as the type-string
    /// argument of FindEntities.
    /// </summary>
    private readonly HashSet<string> _entityTypeStrings;
    private readonly bool _forceRefresh;
    /// <summary>
    /// Attribute that receives the hash of the graphic service root after a successful save; it is
    /// fixed in the constructor.
    /// </summary>
    private readonly string _hashAttributeType;
    private readonly string _originKey;
    /// <summary>
    /// Never null: an absent States setting gives an empty set, so GetAttributeFilters can select
    /// over it without a null check.
    /// </summary>
    private readonly HashSet<string> _states;
    #endregion fields
    #region constructor

    public GetGraphicResultOperation(IContext context, OperationSetting settings)
    {
        if (settings == null)
        {
            throw new ParameterException("settings", ".ctor");
        }
        _context = context ?? throw new ParameterException("context", ".ctor");
        // With an empty OriginKey every entity is processed as itself; with a key set, Run works
        // on the entity carrying that key whenever the passed entity has a different key.
        _originKey = settings.TryGetValue("OriginKey", out var originSetting) ? originSetting.Value : string.Empty;
        // False when the setting is missing; when true it both bypasses the existing-hash check in
        // Run and drops the empty-layout condition in GetAttributeFilters.
        _forceRefresh = settings.TryGetValue("ForceRefresh", out originSetting) && originSetting.GetValue<bool>();
        _states = settings.TryGetValue("States", out originSetting) ? originSetting.SplitValueToHashSet() : [];
        _entityTypeStrings = settings.TryGetValue("EntityTypeStrings", out originSetting) ? originSetting.SplitValueToHashSet() : null;
        // A value of zero or below turns paging off in the storage overload, so all entities come
        // from one FindEntities call.
        _batchSize = settings.TryGetValue("BatchSize", out originSetting) ? originSetting.ValueToInt() : 0;
        _hashAttributeType = "application/x-attribute.hash.ATX_COMPRESSED_LAYOUTS";
    }
    #endregion constructor
    #region public methods and operators

    /// <summary>
    /// Returns true only when a graphic result was saved; every skipped case and every failed step
    /// returns false.
    /// </summary>
    public override bool Run(IEntity entity, ConverterOptions options)
    {
        if (entity == null)
        {
            return false;
        }

        // Only run operation if the service-graphic is available
        if (!_context.Configuration.ConnectedServerProducts.Contains(GRAPHIC_SERVICE_PRODUCT))
        {
            return false;
        }

        if (!_context.Rules.Facets.TryGetValue(FACET_NAME_PROCESSES, out var facet))
        {
            return false;
        }

        var contextToken = ContextToken.CreateContextToken(
            facet,
            _context,
            Role.Administrator);
        if (contextToken == null)
        {
            return false;
        }
        // When the entity is visible to viewers, the Administrator token is replaced by a Viewer
        // token, and the request JSON is later built from that token.
        if (_context.Behaviours.ReleaseBehaviour.IsVisibleInViewerMode(entity, Role.Viewer, contextToken.User))
        {
            contextToken = ContextToken.CreateContextToken(contextToken, Role.Viewer);
        }
        // The Viewer token derived above can itself be null, so the check is repeated.
        if (contextToken == null)
        {
            return false;
        }

        ProxyBase proxy;
        if (string.IsNullOrEmpty(_originKey) || entity.OriginKey.Equals(_originKey))
        {
            proxy = ProxyBase.Get(_context, entity);
        }
        else
        {
            // The proxy for the configured origin key is looked up through the facet view; if that
            // fails, the lookup is retried with an orphaned-view token, and if both fail the
            // entity is skipped.
            proxy = contextToken.FacetView.DataSource.GetProxy(contextToken, _originKey);
            if (proxy == default(ProxyBase))
            {
                var orphanedContextToken = ContextToken.CreateOrphanedViewContextToken(contextToken);
                proxy = contextToken.FacetView.DataSource.GetProxy(orphanedContextToken, _originKey);
                if (proxy == default(ProxyBase))
                {
                    return false;
                }
            }
        }

        if (!proxy.PrimaryEntity.IsAttributePossible("ATX_COMPRESSED_LAYOUTS"))
        {
            return false;
        }
        var hash = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_COMPRESSED_LAYOUTS", CultureInfo.InvariantCulture);
        // Example: a stored hash of "abc" with ForceRefresh false returns false here; the same
        // hash with ForceRefresh true goes on to rebuild the result.
        if (!_forceRefresh && !string.IsNullOrEmpty(hash))
        {
            // There is already a ResultJSON and we do not need to update them
            return false;
        }

        var body = GraphicServiceUtility.CreateRequestJSON(proxy, contextToken, out var graphicServiceRoot);
        // The "no shapes" message is logged only when a root was returned but is not valid and
        // options were given; an empty body with a valid root returns false silently.
        if (string.IsNullOrEmpty(body) || graphicServiceRoot == null)
        {
            if (graphicServiceRoot is { IsValid: false } && options != null)
            {
                options.EventLog?.LogInformation(0, "GetGraphicResultOperation: No graphic (ResultJSON) created for: " + entity.OriginKey + " since Entity has no shapes.");
            }
            return false;
        }

        var action = GraphicServiceUtility.GetGraphicResultAction(_context, body);
        if (GraphicServiceUtility.ProcessAndSaveGraphicResult(proxy, action))
        {
            // The hash and layout info are written only after ProcessAndSaveGraphicResult reports
            // success, so a failed save leaves both untouched.
            proxy.PrimaryEntity.SetAttributeValue(_hashAttributeType, graphicServiceRoot.GetHash());
            GraphicServiceUtility.SetLayoutInfo(proxy.PrimaryEntity, graphicServiceRoot);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true for any non-null storage; a failure for a single entity is only logged.
    /// </summary>
    public override bool Run(IStorage storage, ConverterOptions options)
    {
        if (storage == null)
        {
            return false;
        }
        var q = storage;
        var orderBy = Enumerable.Empty<OrderByAttribute>();
        var maxResults = -1;
        var entityTypeStrings = _entityTypeStrings;
        var filter = GetAttributeFilters();
        // Example: a BatchSize of 50 reads pages 1, 2, 3 and so on, with 50 entities each; a
        // BatchSize of 0 leaves paging null, so the loop below runs exactly once.
        var paging = _batchSize <= 0 ? null : new Paging
        {
            Page = 1,
            PageSize = _batchSize
        };
        var permissionType = PermissionType.None;
        // Every page is read before any entity is processed: a processed entity gets a layout and
        // would drop out of the filter, so later pages would skip entities.
        var entities = new List<IEntity>();
        do
        {
            entities.AddRange(q.FindEntities(orderBy, maxResults, null, entityTypeStrings, filter, null, paging, null, null, LastVersionStrategy.DetectFromRole, permissionType));
            // The loop stops as soon as paging is null or HasProbablyMorePages is not true.
            if (paging != null)
            {
                paging.Page++;
            }
        }
        while (paging?.HasProbablyMorePages == true);

        foreach (var entity in entities)
        {
            // Each entity goes back through the full entity overload, so the service, facet and
            // hash checks are repeated for every entity.
            if (!Run(entity, options) && options != null)
            {
                options.EventLog?.LogInformation(0, "GetGraphicResultOperation: No graphic (ResultJSON) created for: " + entity.OriginKey);                
            }
        }

        return true;
    }

    #endregion public methods and operators

    #region methods

    private ViewFilter GetAttributeFilters()
    {
        // Each configured state becomes an Equals filter on AT_STATE_1, and these are joined with
        // Or; for example, states {A, B} match AT_STATE_1 = A or AT_STATE_1 = B.
        var stateFilters = _states?.Select(x => new ViewAttributeFilter("AT_STATE_1", x, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));
        var orFilter = Or.Combine(stateFilters);
        ViewFilter filter = new ViewAttributeFilter("ATX_COMPRESSED_LAYOUTS", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace);
        // Without ForceRefresh, the filter also requires ATX_COMPRESSED_LAYOUTS to be null or
        // whitespace, which mirrors the existing-hash check in the entity Run.
        return _forceRefresh ? orFilter : new And(orFilter, filter);
    }

    #endregion methods
}
