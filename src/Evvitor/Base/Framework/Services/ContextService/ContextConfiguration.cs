/*
 * Builds per-context configuration lookups from entities in the context's storage: document export
 * templates, element posters, stereotype items grouped by element type, unique-id configurations
 * and the set of connected server keys. Each set is loaded at most once, on first use, through a
 * Lazy created in the constructor, so an existing instance does not see later storage changes. The
 * public query methods filter these cached sets on each call by element type, facet, culture or
 * user access. When input is missing they return empty sequences or false rather than null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Services.ContextService
{
  public class ContextConfiguration
  {
      private readonly Lazy<HashSet<string>> _connectedServerProducts;
      private readonly IContext _context;
      private readonly Lazy<ReadOnlyCollection<ProxyBase>> _documentTemplates;
      private readonly Lazy<ReadOnlyCollection<ProxyBase>> _elementPosters;
      private readonly Lazy<ReadOnlyDictionary<string, ReadOnlyCollection<ProxyBase>>> _stereoTypesByElementTypes;
      private readonly Lazy<ReadOnlyDictionary<string, ProxyBase>> _uniqueIdConfigurations;

      public ContextConfiguration(IContext context)
      {
          _context = context;
          // If no SearchConfig is stored, a fresh default is used, so Search is never null after
          // construction.
          Search = StorageUtility.GetObject<SearchConfig>(context.Storage) ?? new SearchConfig();
          var empty = Guid.Empty;
          CompilationId = empty.ToString();
          _stereoTypesByElementTypes = new Lazy<ReadOnlyDictionary<string, ReadOnlyCollection<ProxyBase>>>(LoadStereoTypes);
          _uniqueIdConfigurations =
              new Lazy<ReadOnlyDictionary<string, ProxyBase>>(LoadUniqueIdConfigurations);
          _elementPosters = new Lazy<ReadOnlyCollection<ProxyBase>>(LoadElementPosters);
          _documentTemplates = new Lazy<ReadOnlyCollection<ProxyBase>>(LoadDocumentTemplates);
          // The lambda captures the constructor's context argument and reads the server keys only
          // when ConnectedServerProducts is first accessed.
          _connectedServerProducts = new Lazy<HashSet<string>>(() => new HashSet<string>(context.GetServers().Keys));
      }
    public string CompilationId { get; set; }

    /// <summary>
    /// The same mutable HashSet is returned every time, so a change made by one caller is seen by
    /// all later readers.
    /// </summary>
    public HashSet<string> ConnectedServerProducts => _connectedServerProducts.Value;

    public SearchConfig Search { get; set; }

    /// <summary>
    /// A template passes when its ATX_VALID_FOR_ELEMENT_TYPE is blank or equals the proxy's element
    /// type name, and its ATX_VALID_FOR_FACET is blank or equals that type's facet type name. The
    /// Where is deferred, so the filters run only when the result is enumerated.
    /// </summary>
    public IEnumerable<ProxyBase> GetDocumentExportTemplateSettingsProxies(ProxyBase proxy,
      CultureInfo culture = null)
    {
      // Returning here also keeps proxy.ElementType.FacetType from being dereferenced when there
      // is no element type.
      if (proxy.ElementType == null)
        return Enumerable.Empty<ProxyBase>();
      var filters = new And(new Or(new ViewAttributeFilter("ATX_VALID_FOR_ELEMENT_TYPE", null,
        ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace),
        new ViewAttributeFilter("ATX_VALID_FOR_ELEMENT_TYPE", proxy.ElementType.Name,
          ViewAttributeFilter.ViewAttributeFilterOperator.Equals)),
        new Or(new ViewAttributeFilter("ATX_VALID_FOR_FACET", null,
          ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace),
          new ViewAttributeFilter("ATX_VALID_FOR_FACET", proxy.ElementType.FacetType.Name,
            ViewAttributeFilter.ViewAttributeFilterOperator.Equals)));
      IEnumerable<ProxyBase> source = _documentTemplates.Value;
      source = source.Where(p =>
      {
        if (!filters.IsMatch(p.PrimaryEntity, culture))
          return false;
        IEnumerable<IItem> itemsByRoleTypeKey;
        // Document-content templates ignore culture: they are kept only if the proxy's entity has
        // an ATX_DOCUMENT_CONTENT origin key that loads a stored entity.
        if (p.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.DocExportTemplateForDocContent"))
        {
          var originKey = RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, "ATX_DOCUMENT_CONTENT", null);
          return originKey != null && _context.Storage.LoadByOriginKey<IEntity>(originKey) != null;
        }
        // A null culture keeps every template that passed the filters.
        if (culture == null)
          return true;
        itemsByRoleTypeKey = p.GetMappedItem().GetConnectedItems("OTX_CONFIG_CULTURE", "CTX_IS_SETTING_OF");
        // A template with no linked culture setting applies to every culture; otherwise one linked
        // LCID must match, e.g. culture LCID 1031 keeps a template linked to a culture with
        // ATX_LCID 1031.
        if (itemsByRoleTypeKey.IsEmpty())
          return true;
        return itemsByRoleTypeKey.Any(c =>
            c.GetAttributeValue<int>("ATX_LCID", CultureInfo.InvariantCulture).Equals(culture.LCID));
      });
      return source;
    }

    /// <summary>
    /// Returns nothing unless the rules define an "ElementPosters" facet with a "Grid" view. A
    /// poster passes when its element type attribute is null or the given type name, its facet
    /// attribute is null or matches the posters facet or the element type's facet, and CanAccess
    /// allows the Viewer token for this user.
    /// </summary>
    public IEnumerable<ProxyBase> GetElementPosters(ElementType elementType, IUser user)
    {
      if (elementType == null)
        return Array.Empty<ProxyBase>();
      if (!_context.Rules.Facets.TryGetValue("ElementPosters", out var facet))
        return Array.Empty<ProxyBase>();
      if (!facet.Type.FacetViews.TryGetValue("Grid", out var facetView))
        return Array.Empty<ProxyBase>();
      // The token is built once per call and shared by every poster checked in the deferred Where
      // below.
      var postersToken = ContextToken.CreateContextToken(facet, _context, Role.Viewer, user, facetView);
      return _elementPosters.Value.Where(p =>
      {
        if (p.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE").In<string>(new string[2]
        {
          null,
          elementType?.Name
        }) && p.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_FACET").In<string>(new string[3]
        {
          null,
          postersToken.Facet.Type.Name,
          elementType?.FacetType?.Name
        }))
          return p.CanAccess(postersToken);
        return false;
      });
    }

    public IEnumerable<ProxyBase> GetStereoTypes(ElementType elementType)
    {
      if (elementType?.StereoType == null)
        return Array.Empty<ProxyBase>();
      // The lookup uses the stereotype's name because LoadStereoTypes keys its groups by the
      // element type name of each loaded stereotype proxy.
      if (_stereoTypesByElementTypes.Value.TryGetValue(elementType.StereoType.Name, out var source))
        return source;
      return Array.Empty<ProxyBase>();
    }

    public bool TryGetUniqueIdConfiguration(ElementType elementType, out ProxyBase uniqueIdConfigurationProxy)
    {
      // The out value is set to null first, so it is defined on every false return.
      uniqueIdConfigurationProxy = null;
      if (elementType?.Name == null)
        return false;
      return _uniqueIdConfigurations.Value.TryGetValue(elementType.Name, out uniqueIdConfigurationProxy);
    }

    private ReadOnlyCollection<ProxyBase> LoadDocumentTemplates()
    {
      return _context.Storage.FindEntities<IItem>(typeStringFilter:"OTX_EvvitorDocumentExportTemplate".YieldThis())
        .Select(e => ProxyBase.Get(_context, e)).AsReadOnly();
    }

    private ReadOnlyCollection<ProxyBase> LoadElementPosters()
    {
      return _context.Storage.FindEntities<IDiagram>(typeStringFilter: "MTX_ELEMENT_POSTER".YieldThis())
        .Select(e => ProxyBase.Get(_context, e)).AsReadOnly();
    }

    private ReadOnlyDictionary<string, ReadOnlyCollection<ProxyBase>> LoadStereoTypes()
    {
      // Gathers the primary mappings of the stereotypes of all ordered element types, skipping
      // types that have none. Their distinct type strings and entity types become the storage
      // query filters.
      var mappings = _context.RuleSet.OrderedElementTypes.Select(x => x.StereoType).ExcludeNullValues()
        .Select(x => x.PrimaryMapping).ToList();
      var entityTypeStrings = mappings.Select(x => x.EntityTypeString).Distinct().ToList();
      var entityTypes = mappings.Select(x => x.EntityType).Distinct().ToList();
      // With no stereotype mappings, an empty dictionary is returned without querying storage.
      if (entityTypeStrings.IsEmpty())
        return new ReadOnlyDictionary<string, ReadOnlyCollection<ProxyBase>>(new Dictionary<string, ReadOnlyCollection<ProxyBase>>());
      // Items are sorted by AT_NAME in the data culture before grouping. GroupBy keeps source
      // order within each group, so every list stays sorted by name.
      return _context.Storage.FindEntities(orderByTypes: new OrderByAttribute("AT_NAME", true, Method.AttributeDataType.MultiLineText, false).YieldThis(), entityTypeFilter: entityTypes, typeStringFilter: entityTypeStrings, culture: ExternalServices.GetDataCulture()).Select(e => ProxyBase.Get(_context, e))
        .GroupBy(x => x.ElementType.Name).
        ToDictionary(x => x.Key, x => x.AsReadOnly<ProxyBase>()).AsReadOnly<string, ReadOnlyCollection<ProxyBase>>();
    }

    private ReadOnlyDictionary<string, ProxyBase> LoadUniqueIdConfigurations()
    {
      // Configurations are grouped by ATX_VALID_FOR_ELEMENT_TYPE, read invariantly, and those
      // without one are dropped. When several share an element type, only the first in
      // ATX_UNIQUEID_FORMAT sort order is kept.
      return _context.Storage.FindEntities(orderByTypes: new OrderByAttribute("ATX_UNIQUEID_FORMAT", true, Method.AttributeDataType.MultiLineText, false).YieldThis(), entityTypeFilter: typeof(IItem).YieldThis(), typeStringFilter: "OTX_UNIQUEID_CONFIG".YieldThis(), culture:ExternalServices.GetDataCulture()).Select(e =>
          ProxyBase.Get(_context, e)).GroupBy(x => x.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture))
        .Where(x => x.Key != null).ToDictionary(x => x.Key, x => x.First()).AsReadOnly<string, ProxyBase>();
    }
  }
}
