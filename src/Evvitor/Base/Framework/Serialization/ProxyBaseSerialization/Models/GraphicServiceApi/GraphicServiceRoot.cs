/*
 * Builds the JSON request body for an external graphic layout service from one diagram proxy, and
 * computes a hash over that body. The private constructor fills each part in a fixed order: layout
 * configurations, a condensed layout list, the diagram's own context element, BPMN pools,
 * swimlanes, content nodes and edges, and finally the element detail list. GetContent caches the
 * raw content proxies on the instance so GetElements can reuse them. Every element lookup goes
 * through GetExtendedToken, and per-type ElementSettings decide which attributes and relations
 * each element carries. GetHash condenses the serialized parts, so a caller can tell whether two
 * roots would produce the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
  public sealed class GraphicServiceRoot
  {
    private const string ELEMENT_SETTINGS_EXECROLE = "executiveRole";
    private const string ELEMENT_SETTINGS_INPROCESS_ORGANISATION = "inProcessOrganisations";
    private const string ELEMENT_SETTINGS_ORGANISATION = "organisations";
    private const string ELEMENT_TYPE_AND = "OTX_RULE_AND";
    private const string ELEMENT_TYPE_CONDITION = "OTX_FUNC_CONDITION";
    private const string ELEMENT_TYPE_END = "OTX_EV_END";
    private const string ELEMENT_TYPE_FUNC = "OT_FUNC";
    private const string ELEMENT_TYPE_INTERFACE_HOLDER = "OTX_PROCESS_INTERFACE_PLACEHOLDER";
    private const string ELEMENT_TYPE_INTERMEDIATE = "OTX_EV_INTERMEDIATE";
    private const string ELEMENT_TYPE_OR = "OTX_RULE_OR";
    private const string ELEMENT_TYPE_REPO_DEFAULT = "repositoryDefault";
    private const string ELEMENT_TYPE_SCENARIO_CONTAINER = "OTX_SCENARIO_CONTAINER";
    private const string ELEMENT_TYPE_START = "OTX_EV_START";
    private const string ELEMENT_TYPE_STRUCTURE_DEFAULT = "structureDefault";
    private const string ELEMENT_TYPE_SUB_PROCESS = "OTX_SUB_PROCESS";
    private const string ELEMENT_TYPE_XOR = "OTX_RULE_XOR";
    /// <summary>
    /// API names of connection types that GetElements drops from the element list. These are
    /// dropped only when the element's kind is Connection; an element of another kind with one of
    /// these type names is kept.
    /// </summary>
    private static readonly string[] NONSTRUCTURE_CONNECTION_API_NAMES = new[]
    {
      "hasOut",
      "isInpFor",
      "occur",
      "isTechResp3",
      "contrTo2",
      "mustBeInfoAbt2",
      "exec3",
      "exec2",
      "isNeededBy",
      "measuredBy",
      "corres",
      "isAssumed",
      "isTechResp1",
      "productExpect",
      "refsTo2",
      "isTechSupp3",
      "secondarySystemsInput",
      "secondarySystemsOutput",
      "supp3",
      "isReprBy"
    };
    /// <summary>
    /// Filter name handed to ContextToken.CreateContextTokenWithExtendedFilters in
    /// GetExtendedToken, so every token used for element lookups carries it.
    /// </summary>
    public const string RENDERING_TOKEN_FILTER = "ExternalLayoutingFeature-0AC2BAD4-C09A-48FD-A443-ECF15ADABDFE";

    /// <summary>
    /// Raw content proxies as returned by the data source, set by GetContent and read by
    /// GetElements. The list is cached before the corona-shape filter and the Id sort in GetContent
    /// are applied. It stays null on a root made with the public constructor.
    /// </summary>
    private List<ProxyBase> _contentProxies;

    /// <summary>
    /// The JsonProperty Order values set the serialized sequence: Result, Calculation,
    /// Configurations, Context, Content, Pools, Lanes, Elements. Members marked JsonIgnore stay out
    /// of the body.
    /// </summary>
    [JsonProperty(Order = 2)]
    public List<GraphicServiceConfiguration> Configurations { get; } = new List<GraphicServiceConfiguration>();

    [JsonProperty(Order = 4)]
    public GraphicServiceContent Content { get; } = new GraphicServiceContent();

    [JsonProperty(Order = 3)]
    public Element Context { get; } = new Element();

    [JsonProperty(Order = 7)]
    public List<GraphicServiceElement> Elements { get; } = new List<GraphicServiceElement>();

    [JsonProperty(Order = 6)]
    public List<GraphicServiceLaneInfo> Lanes { get; } = new List<GraphicServiceLaneInfo>();

    /// <summary>
    /// Derived from Configurations in the constructor and never serialized.
    /// </summary>
    [JsonIgnore]
    public List<GraphicServiceLayoutInfo> LayoutInfos { get; } = new List<GraphicServiceLayoutInfo>();

    [JsonProperty(Order = 5)]
    public List<GraphicServiceElement> Pools { get; } = new List<GraphicServiceElement>();

    /// <summary>
    /// Parameterless constructor for deserialization: all lists are empty, and Token, Proxy, Result
    /// and Calculation stay null.
    /// </summary>
    public GraphicServiceRoot()
    {
    }

    private GraphicServiceRoot(ContextToken token, ProxyBase proxy, GraphicServiceRootSettings settings, List<GraphicServiceConfiguration> configurations)
    {
      // With a null token or proxy the root is left empty, so IsValid reports false instead of the
      // constructor throwing.
      if (token == null)
        return;
      if ((object) proxy == null)
        return;
      this.Token = token;
      this.Proxy = proxy;
      // ExpandedToken is extended from the caller's token without the rendering filter. GetContent
      // passes it on to GraphicServiceContent.
      this.ExpandedToken = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy);
      // A null configurations argument yields an empty Configurations list, and in that case
      // IsValid is false.
      this.Configurations.AddRange((IEnumerable<GraphicServiceConfiguration>) configurations ?? Enumerable.Empty<GraphicServiceConfiguration>());
      // Configurations are filled first because each helper below receives the whole root rather
      // than single values.
      this.LayoutInfos.AddRange((IEnumerable<GraphicServiceLayoutInfo>) GraphicServiceRoot.GetLayoutInfos(this.Configurations));
      this.Context = GraphicServiceRoot.GetContext(this);
      this.Pools.AddRange(GraphicServiceRoot.GetPools(this));
      // settings is dereferenced here and below without a check.
      this.Lanes.AddRange(GraphicServiceRoot.GetLanes(settings.LaneInfo));
      // Must run before GetElements, because GetContent fills the _contentProxies list that
      // GetElements reads instead of querying the data source again.
      this.Content = GraphicServiceRoot.GetContent(this, settings);
      this.Elements.AddRange(GraphicServiceRoot.GetElements(this, settings));
      // Blank or whitespace values fall back to "sesvg" for Result and "flow" for Calculation.
      this.Result = !string.IsNullOrWhiteSpace(settings.Result) ? settings.Result : "sesvg";
      this.Calculation = !string.IsNullOrWhiteSpace(settings.Calculation) ? settings.Calculation : "flow";
    }

    [JsonProperty(Order = 1)]
    public string Calculation { get; set; }

    [JsonIgnore]
    public ContextToken ExpandedToken { get; }

    /// <summary>
    /// True only when there is at least one configuration, at least one content node and at least
    /// one element.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => this.Configurations.Any<GraphicServiceConfiguration>() && this.Content.Nodes.Any<GraphicServiceContentNode>() && this.Elements.Any<GraphicServiceElement>();

    [JsonIgnore]
    public ProxyBase Proxy { get; }

    [JsonProperty(Order = 0)]
    public string Result { get; set; }

    [JsonIgnore]
    public ContextToken Token { get; }

    /// <summary>
    /// Only entry point that fills a root from data. Configurations usually come from
    /// GetConfiguration and settings from GetSettings.
    /// </summary>
    public static GraphicServiceRoot FromProxy(
      ContextToken token,
      ProxyBase proxy,
      GraphicServiceRootSettings settings = default,
      List<GraphicServiceConfiguration> configurations = null)
    {
      return new GraphicServiceRoot(token, proxy, settings, configurations);
    }

    /// <summary>
    /// Builds one configuration per layout type and orientation. Only the keys "flow",
    /// "swimlane-roles" and "swimlane-apps" of laneInfosByLayoutType count; the dictionary values
    /// are ignored. Example: keys "flow" and "swimlane-roles" with isVertical null give four
    /// entries: flow vertical, flow horizontal, roles vertical, roles horizontal. With isVertical
    /// false the same keys give two horizontal entries. An empty dictionary gives one vertical
    /// "flow" entry, whatever isVertical is.
    /// </summary>
    public static List<GraphicServiceConfiguration> GetConfiguration(
      int? lcid,
      Dictionary<string, IDiagramLaneInfo> laneInfosByLayoutType,
      ApplicationLayerStorage storage,
      bool? isVertical = null)
    {
      if (storage == null)
        throw new ParameterException(nameof (storage), nameof (GetConfiguration));
      var flag = false;
      // A missing lcid is replaced by the storage's default data culture, and every configuration
      // is then marked IsDefaultLcid.
      if (!lcid.HasValue)
      {
        flag = true;
        lcid = new int?(storage.GetDefaultDataCulture().LCID);
      }
      var configurationList = new List<GraphicServiceConfiguration>();
      if (LinqUtility.IsEmpty<KeyValuePair<string, IDiagramLaneInfo>>(laneInfosByLayoutType))
      {
        configurationList.Add(new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = true,
          LayoutType = "flow"
        });
        return configurationList;
      }
      // The three blocks below differ only in the layout type name. They run in a fixed order, so
      // configurations always come out as flow, then roles, then apps.
      if (laneInfosByLayoutType.ContainsKey("flow"))
      {
        var collection = isVertical.HasValue ? StorageUtility.YieldThis<GraphicServiceConfiguration>(
            new GraphicServiceConfiguration()
            {
              Lcid = lcid.Value,
              IsDefaultLcid = flag,
              Vertical = isVertical.Value,
              LayoutType = "flow"
            }) : StorageUtility.Yield<GraphicServiceConfiguration>(new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = true,
          LayoutType = "flow"
        }, new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = false,
          LayoutType = "flow"
        });
        configurationList.AddRange((IEnumerable<GraphicServiceConfiguration>) collection);
      }
      // If none of the three known keys is present in a non-empty dictionary, the method returns
      // an empty list.
      if (laneInfosByLayoutType.ContainsKey("swimlane-roles"))
      {
        var collection = isVertical.HasValue ? StorageUtility.YieldThis<GraphicServiceConfiguration>(
            new GraphicServiceConfiguration()
            {
              Lcid = lcid.Value,
              IsDefaultLcid = flag,
              Vertical = isVertical.Value,
              LayoutType = "swimlane-roles"
            }) : StorageUtility.Yield<GraphicServiceConfiguration>(new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = true,
          LayoutType = "swimlane-roles"
        }, new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = false,
          LayoutType = "swimlane-roles"
        });
        configurationList.AddRange((IEnumerable<GraphicServiceConfiguration>) collection);
      }
      if (laneInfosByLayoutType.ContainsKey("swimlane-apps"))
      {
        var collection = isVertical.HasValue ? StorageUtility.YieldThis<GraphicServiceConfiguration>(
            new GraphicServiceConfiguration()
            {
              Lcid = lcid.Value,
              IsDefaultLcid = flag,
              Vertical = isVertical.Value,
              LayoutType = "swimlane-apps"
            }) : StorageUtility.Yield<GraphicServiceConfiguration>(new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = true,
          LayoutType = "swimlane-apps"
        }, new GraphicServiceConfiguration()
        {
          Lcid = lcid.Value,
          IsDefaultLcid = flag,
          Vertical = false,
          LayoutType = "swimlane-apps"
        });
        configurationList.AddRange((IEnumerable<GraphicServiceConfiguration>) collection);
      }
      return configurationList;
    }

    /// <summary>
    /// Bundles the three values the constructor reads. Blank result or calculation values are
    /// replaced with defaults there, not here.
    /// </summary>
    public static GraphicServiceRootSettings GetSettings(string result, string calculation, Dictionary<string, IDiagramLaneInfo> laneInfo) => new()
    {
      Result = result,
      Calculation = calculation,
      LaneInfo = laneInfo
    };

    /// <summary>
    /// Keeps a content proxy only if it has a defining shape, or failing that a hierarchical shape,
    /// and that shape is not a corona shape. Proxies with neither shape are dropped.
    /// </summary>
    private static bool FilterCoronaShapes(ProxyBase proxy)
    {
      var obj = proxy.DefiningShape ?? proxy.HierarchicalShape;
      return obj != null && !obj.IsCoronaShape();
    }

    /// <summary>
    /// Queries the data source once and caches the raw result in _contentProxies before filtering
    /// and sorting it for GraphicServiceContent.
    /// </summary>
    private static GraphicServiceContent GetContent(GraphicServiceRoot root, GraphicServiceRootSettings settings)
    {
      var extendedToken = GraphicServiceRoot.GetExtendedToken(root.Token, root.Proxy);
      var varContext = ContextToken.CreatePrivilegedContextToken(extendedToken);
      // Callers in the Access or Viewer role query with the extended token. Every other role
      // queries with a privileged copy of it.
      root._contentProxies = root.Token.FacetView.DataSource.GetContentProxies(root.Token.Role.In<Role>(Role.Access, Role.Viewer) ? extendedToken : varContext, root.Proxy).ToList();
      // Sorting by Id gives GraphicServiceContent, and through it GetHash, a stable order.
      var proxies = root._contentProxies.Where(FilterCoronaShapes).OrderBy<ProxyBase, string>((Func<ProxyBase, string>) (p => p.Id));
      return new GraphicServiceContent(root.ExpandedToken, (IEnumerable<ProxyBase>) proxies, settings.LaneInfo);
    }

    /// <summary>
    /// Describes the diagram itself with attributes only. Related elements, children and content
    /// are not resolved, and only the listed fields are selected.
    /// </summary>
    private static Element GetContext(GraphicServiceRoot root)
    {
      var settings = new ElementSettings()
      {
        ResolveAttributes = true,
        ResolveRelated = false,
        ResolveChildren = false,
        ResolveContent = false,
        Lcids = GraphicServiceUtility.GetLcids(root).ToHashSet<int>(),
        IncludeRootPath = false,
        Select = new HashSet<string>()
        {
          "name",
          "id",
          "links",
          "imageLinks",
          "imageUrl",
          "majorVersion",
          "minorVersion"
        }
      };
      var extendedToken = GraphicServiceRoot.GetExtendedToken(root.Token, root.Proxy);
      return Element.FromProxy(extendedToken, root.Proxy, settings);
    }

    /// <summary>
    /// Builds the element detail list from two sources: the diagram's content proxies and the
    /// entities named by the lane definitions. Each proxy is converted with settings chosen by its
    /// primary entity type, and the combined list is filtered, de-duplicated and sorted.
    /// </summary>
    private static IEnumerable<GraphicServiceElement> GetElements(GraphicServiceRoot root, GraphicServiceRootSettings rootSettings)
    {
      var serviceElementList = new List<GraphicServiceElement>();
      // All thirteen settings objects are built once per call and shared by every proxy, so
      // GetLcids runs once per key and not once per element.
      var settings = new Dictionary<string, ElementSettings>()
      {
        ["structureDefault"] = GraphicServiceRoot.GetElementSettingsByType(root, "structureDefault"),
        ["OTX_EV_START"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_EV_START"),
        ["OTX_EV_INTERMEDIATE"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_EV_INTERMEDIATE"),
        ["OTX_EV_END"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_EV_END"),
        ["OTX_RULE_AND"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_RULE_AND"),
        ["OTX_RULE_OR"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_RULE_OR"),
        ["OTX_RULE_XOR"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_RULE_XOR"),
        ["OTX_FUNC_CONDITION"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_FUNC_CONDITION"),
        ["OTX_SUB_PROCESS"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_SUB_PROCESS"),
        ["OTX_PROCESS_INTERFACE_PLACEHOLDER"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_PROCESS_INTERFACE_PLACEHOLDER"),
        ["OTX_SCENARIO_CONTAINER"] = GraphicServiceRoot.GetElementSettingsByType(root, "OTX_SCENARIO_CONTAINER"),
        ["OT_FUNC"] = GraphicServiceRoot.GetElementSettingsByType(root, "OT_FUNC"),
        ["repositoryDefault"] = GraphicServiceRoot.GetElementSettingsByType(root, "repositoryDefault")
      };
      // Uses the list cached by GetContent. Only when that is null does it query the data source
      // again, then always with a privileged token. The FacetView and DataSource null checks can
      // leave the result null.
      var contentProxies = (IEnumerable<ProxyBase>) root._contentProxies ?? root.Token.FacetView?.DataSource?.GetContentProxies(ContextToken.CreatePrivilegedContextToken(GraphicServiceRoot.GetExtendedToken(root.Token, root.Proxy)), root.Proxy);
      var sequence = contentProxies.Select<ProxyBase, GraphicServiceElement>((Func<ProxyBase, GraphicServiceElement>) (contentProxy => GraphicServiceUtility.FromProxy(GraphicServiceRoot.GetExtendedToken(root.Token, contentProxy), contentProxy, GraphicServiceRoot.GetElements_Determine_BestSettings(settings, contentProxy)))).ExcludeNullValues<GraphicServiceElement>();
      // Lane entities are mapped to the version entity the release behaviour picks for the token's
      // role and user. Entities with no version are skipped, so lane owners such as roles also
      // appear as elements. The chain yields null when settings.LaneInfo is null.
      var enumerable = rootSettings.LaneInfo?.Values.ExcludeNullValues<IDiagramLaneInfo>().SelectMany(v => v.LaneInfos.Keys).SelectMany(k => k.Entities).Select(e =>
      {
        var versionEntity = root.Token.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(e, root.Token.Role, root.Token.User);
        return versionEntity != null ? ProxyBase.GetOrCreate(root.Token.Context, versionEntity) : null;
      }).ExcludeNullValues<ProxyBase>().Select(p => GraphicServiceUtility.FromProxy(GraphicServiceRoot.GetExtendedToken(root.Token, p), p, GraphicServiceRoot.GetElements_Determine_BestSettings(settings, p))).ExcludeNullValues<GraphicServiceElement>();
      // Union removes repeats only as far as GraphicServiceElement equality allows. The DistinctBy
      // below then guarantees one element per Id and VersionId pair.
      var source = !(enumerable is null) ? sequence.Union<GraphicServiceElement>(enumerable) : sequence;
      // Drops elements whose type is empty, connections whose type is listed in
      // NONSTRUCTURE_CONNECTION_API_NAMES, and any type containing "@@".
      serviceElementList.AddRange(source.Where<GraphicServiceElement>(serviceElement => !string.IsNullOrEmpty(serviceElement.Properties?.Type) && (serviceElement.Properties?.Kind != GraphicServiceElementProperties.ElementKind.Connection || !((IEnumerable<string>) GraphicServiceRoot.NONSTRUCTURE_CONNECTION_API_NAMES).Contains<string>(serviceElement.Properties?.Type)) && !serviceElement.Properties.Type.Contains("@@")));
      // When Id and VersionId repeat, the first occurrence wins, which is the content-proxy
      // version. The result is sorted by proxy Id for a stable order.
      return serviceElementList.DistinctBy(x => new { x.Id, x.VersionId }).OrderBy<GraphicServiceElement, string>((Func<GraphicServiceElement, string>) (r => r.Proxy.Id));
    }

    /// <summary>
    /// Maps a settings key to the fields selected for it. Event types add the executive role; rules
    /// and conditions add the role and organisations; sub-processes add their local role and
    /// in-process organisations; functions add the full set of responsibility groups, roles and
    /// related repository objects. A key not handled here returns default(ElementSettings).
    /// </summary>
    private static ElementSettings GetElementSettingsByType(GraphicServiceRoot root, string settingsKey)
    {
      switch (settingsKey)
      {
        case "OTX_EV_START":
        case "OTX_EV_END":
        case "OTX_EV_INTERMEDIATE":
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, new string[1]{ "executiveRole" });
        case "OTX_RULE_AND":
        case "OTX_RULE_XOR":
        case "OTX_RULE_OR":
        case "OTX_FUNC_CONDITION":
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, new string[2]{ "executiveRole", "organisations" });
        case "OTX_SUB_PROCESS":
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, new string[2]{ "executesRoleSubProcessLocal", "inProcessOrganisations" });
        case "OTX_PROCESS_INTERFACE_PLACEHOLDER":
        case "OTX_SCENARIO_CONTAINER":
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, new string[2]{ "executiveRole", "inProcessOrganisations" });
        case "OT_FUNC":
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, new string[]
          {
            "accountableGroup",
            "consultedGroup",
            "informedGroup",
            "responsibleAlternativeGroup",
            "responsibleGroup",
            "supportedGroup",
            "accountableRole",
            "consultedRole",
            "informedRole",
            "responsibleAlternativeRole",
            "responsibleRole",
            "supportedRole",
            "achievedMilestones",
            "assumedMilestones",
            "chances",
            "guidelines",
            "hasInput",
            "hasOutput",
            "kpi",
            "learningUnits",
            "products",
            "requirements",
            "riskControl",
            "risks",
            "secondarySystemsInput",
            "secondarySystemsOutput",
            "systems",
            "standards",
            "touchPoints",
            "trainings",
            "transactions"
          });
        case "structureDefault":
          // The two default keys add no relations. The structure default still resolves related
          // elements, and the repository default does not.
          return GraphicServiceRoot.GetElements_Create_StructureElementSettings(root, (string[]) null);
        case "repositoryDefault":
          return GraphicServiceRoot.GetElements_Create_RepositoryElementSettings(root, (string[]) null);
        default:
          return default(ElementSettings);
      }
    }

    /// <summary>
    /// Leaner settings for non-structure elements: no description, images or type markers, and
    /// ResolveRelated is false. Names in relationSelect are appended to Select, and a null
    /// relationSelect adds nothing.
    /// </summary>
    private static ElementSettings GetElements_Create_RepositoryElementSettings(GraphicServiceRoot root, string[] relationSelect)
    {
      var repositoryElementSettings = new ElementSettings()
      {
        ResolveAttributes = true,
        ResolveRelated = false,
        ResolveChildren = false,
        ResolveContent = false,
        Lcids = GraphicServiceUtility.GetLcids(root).ToHashSet<int>(),
        IncludeRootPath = false,
        Select = new HashSet<string>()
        {
          "name",
          "id",
          "links",
          "majorVersion",
          "minorVersion"
        }
      };
      if (relationSelect != null)
      {
        foreach (var item in relationSelect)
          repositoryElementSettings.Select.Add(item);
      }
      return repositoryElementSettings;
    }

    /// <summary>
    /// Settings for structure shapes, with ResolveRelated true so the relation names from
    /// relationSelect can be filled. Every call returns a new Select set, so the additions never
    /// leak between keys.
    /// </summary>
    private static ElementSettings GetElements_Create_StructureElementSettings(GraphicServiceRoot root, string[] relationSelect)
    {
      var structureElementSettings = new ElementSettings()
      {
        ResolveAttributes = true,
        ResolveRelated = true,
        ResolveChildren = false,
        ResolveContent = false,
        Lcids = GraphicServiceUtility.GetLcids(root).ToHashSet<int>(),
        IncludeRootPath = false,
        Select = new HashSet<string>()
        {
          "name",
          "description",
          "id",
          "links",
          "imageLinks",
          "imageUrl",
          "evType",
          "evStartTrigger",
          "evIntermediateTrigger",
          "evEndTrigger",
          "ruleAndType",
          "ruleOrType",
          "ruleXorType",
          "funcType",
          "funcMarker",
          "majorVersion",
          "minorVersion",
          "relUserName"
        }
      };
      if (relationSelect != null)
      {
        foreach (var item in relationSelect)
          structureElementSettings.Select.Add(item);
      }
      return structureElementSettings;
    }

    /// <summary>
    /// Picks settings by the primary entity's type name when it is one of the dictionary keys.
    /// Otherwise it falls back on the defining shape. Example: type "OT_FUNC" gets the function
    /// settings; an unlisted type whose defining shape is structure-building gets
    /// "structureDefault"; an unlisted type with no defining shape gets "repositoryDefault".
    /// </summary>
    private static ElementSettings GetElements_Determine_BestSettings(Dictionary<string, ElementSettings> settings, ProxyBase shapeProxy)
    {
      return settings.ContainsKey(shapeProxy.PrimaryEntity.Type) ? settings[shapeProxy.PrimaryEntity.Type] : settings[shapeProxy.DefiningShape != null && shapeProxy.DefiningShape.IsStructureBuilding() ? "structureDefault" : "repositoryDefault"];
    }

    /// <summary>
    /// When the facet type offers a view named "full", the token is rebuilt on that view, keeping
    /// facet, context, role and user, before the proxy and rendering filter are added. Otherwise
    /// the filter is added to the caller's token as is.
    /// </summary>
    private static ContextToken GetExtendedToken(ContextToken token, ProxyBase proxy) => token.Facet.Type.FacetViewsByApiName.TryGetValue("full", out var view)
        ? ContextToken.CreateContextTokenWithExtendedFilters(
            ContextToken.CreateContextToken(token.Facet, token.Context, (Role?)token.Role, token.User, view), proxy,
            "ExternalLayoutingFeature-0AC2BAD4-C09A-48FD-A443-ECF15ADABDFE") : ContextToken.CreateContextTokenWithExtendedFilters(token, proxy, "ExternalLayoutingFeature-0AC2BAD4-C09A-48FD-A443-ECF15ADABDFE");

    /// <summary>
    /// Turns each lane definition into a lowercase-keyed lane list. Definitions that are null,
    /// empty or not sorted are skipped, so a layout type can end up without lanes. The default lane
    /// gets a fixed id. Every other lane takes the OriginKey of its first entity, so First requires
    /// at least one entity in each non-default lane.
    /// </summary>
    private static IEnumerable<GraphicServiceLaneInfo> GetLanes(Dictionary<string, IDiagramLaneInfo> laneInfos)
    {
      var laneInfoList = new List<GraphicServiceLaneInfo>();
      if (laneInfos == null || LinqUtility.IsEmpty<KeyValuePair<string, IDiagramLaneInfo>>(laneInfos))
        return laneInfoList;
      foreach (var (str, diagramLaneInfo) in laneInfos)
      {
        if (diagramLaneInfo is { IsEmpty: false, IsSorted: true })
        {
          var source = new List<GraphicServiceLane>();
          foreach (var laneInfoForSwimlaneDiagram in diagramLaneInfo.LaneInfos)
            source.Add(new GraphicServiceLane(laneInfoForSwimlaneDiagram.Key.IsDefault ? "00002222-4444-6666-8888-AAAACCCCFFFF" : laneInfoForSwimlaneDiagram.Key.Entities.First<IEntity>().OriginKey));
          laneInfoList.Add(new GraphicServiceLaneInfo(str.ToLowerInvariant(), source));
        }
      }
      return laneInfoList;
    }

    /// <summary>
    /// Reduces configurations to one entry per layout type and orientation, ignoring Lcid, and
    /// sorts them by layout type. Because OrderBy is stable, vertical stays ahead of horizontal
    /// when GetConfiguration built both. Example: four configurations for flow and swimlane-roles
    /// give four layout infos; the same four repeated for a second lcid still give four.
    /// </summary>
    private static List<GraphicServiceLayoutInfo> GetLayoutInfos(List<GraphicServiceConfiguration> configurations) => configurations.DistinctBy(c => new { c.LayoutType, c.Vertical }).OrderBy<GraphicServiceConfiguration, string>((Func<GraphicServiceConfiguration, string>) (r => r.LayoutType)).Select<GraphicServiceConfiguration, GraphicServiceLayoutInfo>((Func<GraphicServiceConfiguration, GraphicServiceLayoutInfo>) (c => new GraphicServiceLayoutInfo(c.LayoutType, c.Vertical ? Orientation.Vertical : Orientation.Horizontal))).ToList<GraphicServiceLayoutInfo>();

    /// <summary>
    /// Returns pool elements only when the BpmnPoolsFeature is activated and a pools context exists
    /// for the diagram. Otherwise the result is empty.
    /// </summary>
    private static IEnumerable<GraphicServiceElement> GetPools(GraphicServiceRoot root)
    {
      var serviceElementList = new List<GraphicServiceElement>();
      var graphicServiceElements = new ElementSettings()
      {
        ResolveAttributes = true,
        ResolveRelated = false,
        ResolveChildren = false,
        ResolveContent = false,
        Lcids = GraphicServiceUtility.GetLcids(root).ToHashSet<int>(),
        IncludeRootPath = false,
        Select = new HashSet<string>()
        {
          "name",
          "id",
          "links"
        }
      };
      if (!root.Token.Context.ActivatedFeatures.Contains("BpmnPoolsFeature"))
        return (IEnumerable<GraphicServiceElement>) serviceElementList;
      var poolsContext = ShapeHelper.GetPoolsContext(root.Token, root.Proxy);
      switch (poolsContext)
      {
        case null:
          return Enumerable.Empty<GraphicServiceElement>();
        default:
          var proxyBaseCollection = poolsContext.Get(root.Token, root.Proxy);
          // Pools whose entity has no last version for the token's role are left out.
          var list = proxyBaseCollection.Where<ProxyBase>((Func<ProxyBase, bool>) (poolProxy => root.Token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(poolProxy.PrimaryEntity, root.Token, LastVersionStrategy.DetectFromRole) != null)).ToList<ProxyBase>();
          // Pools select only name, id and links, which keeps the part of GetHash that reads their
          // attribute values small.
          serviceElementList.AddRange(list.Select<ProxyBase, GraphicServiceElement>((Func<ProxyBase, GraphicServiceElement>) (poolProxy => GraphicServiceUtility.FromProxy(GraphicServiceRoot.GetExtendedToken(root.Token, poolProxy), poolProxy, graphicServiceElements))).ExcludeNullValues<GraphicServiceElement>());
          return (IEnumerable<GraphicServiceElement>) serviceElementList;
      }
    }

    /// <summary>
    /// Hashes each serialized part on its own with SHA-512, appends the digests in a fixed order,
    /// and hashes the combined string once more. Reordering the appends, or the sorts in GetContent
    /// and GetElements, changes every result. Configurations count layout type, orientation and
    /// lcid. Content nodes count their element, shape and number of lane-relevant relations, and
    /// elements count id and version.
    /// </summary>
    public string GetHash()
    {
      var str = new StringBuilder();
      str.Append(CommonUtility.GetSHA512Hash(this.Result));
      str.Append(CommonUtility.GetSHA512Hash(this.Calculation));
      str.Append(CommonUtility.GetSHA512Hash(this.Context.Id));
      str.Append(CommonUtility.GetSHA512Hash(this.Context.Attributes.SelectMany<ElementAttribute, ElementAttributeValue>((Func<ElementAttribute, IEnumerable<ElementAttributeValue>>) (a => a.Values)).Select<ElementAttributeValue, string>((Func<ElementAttributeValue, string>) (v => v.Value.ToString())).ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Configurations.Select<GraphicServiceConfiguration, string>((Func<GraphicServiceConfiguration, string>) (c => string.Format("{0}.{1}.{2}", (object) c.LayoutType, (object) c.Vertical, (object) c.Lcid))).ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Pools.Select<GraphicServiceElement, string>((Func<GraphicServiceElement, string>) (p => p.Id)).ToList<string>()));
      // Pool attribute values are passed as objects, while context and element values are first
      // turned into strings.
      str.Append(CommonUtility.GetSHA512Hash(this.Pools.SelectMany<GraphicServiceElement, ElementAttribute>((Func<GraphicServiceElement, IEnumerable<ElementAttribute>>) (p => p.Attributes)).SelectMany<ElementAttribute, ElementAttributeValue>((Func<ElementAttribute, IEnumerable<ElementAttributeValue>>) (a => a.Values)).Select<ElementAttributeValue, object>((Func<ElementAttributeValue, object>) (v => v.Value)).ToList<object>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Content.Nodes.Select<GraphicServiceContentNode, string>((Func<GraphicServiceContentNode, string>) (n => string.Format("{0}.{1}.{2}", (object) n.ElementId, (object) n.ShapeId, (object) n.LaneRelevantRelated.Count))).ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Content.Edges.Select<GraphicServiceContentEdge, string>((Func<GraphicServiceContentEdge, string>) (e => e.ElementId + "." + e.ShapeId)).ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Content.LaneInfo.Keys.ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Elements.Select<GraphicServiceElement, string>((Func<GraphicServiceElement, string>) (e => e.Id + "." + e.VersionId)).ToList<string>()));
      str.Append(CommonUtility.GetSHA512Hash(this.Elements.SelectMany<GraphicServiceElement, ElementAttribute>((Func<GraphicServiceElement, IEnumerable<ElementAttribute>>) (p => p.Attributes)).SelectMany<ElementAttribute, ElementAttributeValue>((Func<ElementAttribute, IEnumerable<ElementAttributeValue>>) (a => a.Values)).Select<ElementAttributeValue, string>((Func<ElementAttributeValue, string>) (v => v.Value.ToString())).ToList<string>()));
      return CommonUtility.GetSHA512Hash(str);
    }

    /// <summary>
    /// Returns the same array instance that the connection filter in GetElements reads.
    /// </summary>
    public static string[] NonstructureConnectionApiNames { get; } = NONSTRUCTURE_CONNECTION_API_NAMES;
  }
}
