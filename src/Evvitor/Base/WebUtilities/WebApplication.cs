#region Using

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities.Configuration;
using Evvitor.Base.WebUtilities.Rendering;
using Evvitor.Base.WebUtilities.Selection;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Routing;

#endregion

namespace Evvitor.Base.WebUtilities
{
  /// <summary>
  /// WebApplication class to use Evvitor functionalities in web environments
  /// </summary>
  public class WebApplication : IDisposable
  {
    /// <summary>
    /// One context service is shared by every application in the process.
    /// </summary>
    static readonly StorageContextService _contextService = new StorageContextService();
    /// <summary>
    /// The outer key is the storage collection and the inner key is the tenant. Both levels compare
    /// keys ignoring case.
    /// </summary>
    static ThreadsafeDictionary<string, ThreadsafeDictionary<string, WebApplication>> _applications =
      new ThreadsafeDictionary<string, ThreadsafeDictionary<string, WebApplication>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The system-admin application is built when the type initializes. GetWebApplication returns
    /// it for the "_sysadmin"/"_admin" key pair instead of storing it in _applications.
    /// </summary>
    static WebApplication _sysAdminApplication = new WebApplication("_sysadmin", "_admin", new SysAdminContext());

    #region Public properties

    /// <summary>
    /// Gets the context service.
    /// </summary>
    /// <value>The context service.</value>
    public static IContextService ContextService =>
      _contextService;

    /// <summary>
    /// Gets a reference to the current web application (the application is created automatically).
    /// </summary>
    public static WebApplication Current
    {
      get
      {
        // A tenant application is chosen only when the route carries both a storage collection and
        // a tenant and the system-admin context is valid. In every other case the system-admin
        // application is returned, and after Unload clears it that value is null.
        RouteValueDictionary routeData = GetCurrentRouteData();
        if (routeData != null
          && routeData.TryGetValue("storagecollection", out object storageCollection) && storageCollection != null
          && routeData.TryGetValue("tenant", out object tenant) && tenant != null
          && _sysAdminApplication != null
          && _sysAdminApplication.StorageContext != null
          && _sysAdminApplication.StorageContext.IsValid)
        {
          string storageCollectionKey = storageCollection.ToString();
          string tenantKey = tenant.ToString();
          WebApplication webApplication = GetWebApplication(storageCollectionKey, tenantKey);
          // A cached application may have had its storage closed since it was stored, so it is
          // reopened here on each access.
          if (webApplication.StorageContext.IsClosed)
          {
            webApplication.StorageContext.Open();
          }
          return webApplication;
        }
        return _sysAdminApplication;
      }
    }

    /// <summary>
    /// Gets the current role.
    /// </summary>
    /// <value>The current role.</value>
    public static Role CurrentRole =>
      GetCurrentRouteData<string>("data").TryGet(v => ApplicationUtility.ParseRole(v), Role.Viewer);

    /// <summary>
    /// Gets the current role string.
    /// </summary>
    /// <value>The current role string.</value>
    public static string CurrentRoleString =>
      GetCurrentRouteData<string>("data", "viewer").ToLowerInvariant();

    /// <summary>
    /// Gets the current storage collection in WebApplication.Current.
    /// </summary>
    /// <value>The current storage collection.</value>
    public static string CurrentStorageCollection =>
      GetCurrentRouteData<string>("storagecollection");

    /// <summary>
    /// Gets the current tenant in WebApplication.Current.
    /// </summary>
    /// <value>The current tenant.</value>
    public static string CurrentTenant =>
      GetCurrentRouteData<string>("tenant");

    /// <summary>
    /// Gets the current variant id in WebApplication.Current.
    /// </summary>
    /// <value>The current variant id.</value>
    public static string CurrentVariantId
    {
      get
      {
        RouteValueDictionary routeData = GetCurrentRouteData();
        if (routeData != null && routeData.TryGetValue("variant", out object v))
        {
          // If the route holds a variant key whose value is null, the result is still "Master".
          return $"{ v ?? "Master" }";
        }
        return "Master";
      }
    }

    /// <summary>
    /// Gets the export sub folder name.
    /// </summary>
    /// <value>
    /// The name of the export sub folder.
    /// </value>
    public static string ExportSubFolderName =>
      "viewer";

    /// <summary>
    /// Gets the exception which is thrown first when initializing the custom web export configuration.
    /// </summary>
    /// <value>The config init exception.</value>
    public Exception ConfigInitException { get; private set; }

    /// <summary>
    /// Gets the current culture in the application.
    /// </summary>
    /// <value>The current culture.</value>
    public CultureInfo CurrentCulture
    {
      get
      {
        try
        {
          // The culture comes from the "lcid" request parameter. A missing, non-numeric, zero or
          // negative value falls back to the UI culture.
          if (!int.TryParse(HttpContext.Current.Request.Params["lcid"], out int lcid) || lcid <= 0)
          {
            return CultureInfo.CurrentUICulture;
          }
          return CultureInfo.GetCultureInfo(lcid);
        }
        catch
        {
          // This covers a missing HttpContext and an LCID that GetCultureInfo cannot resolve; both
          // fall back to the UI culture.
          return CultureInfo.CurrentUICulture;
        }
      }
    }

    /// <summary>
    /// Gets the LCID of the current culture in the application.
    /// </summary>
    /// <value>The LCID of the current culture.</value>
    public int CurrentLcid =>
      CurrentCulture.LCID;

    /// <summary>
    /// Gets the event log.
    /// </summary>
    /// <value>The event log.</value>
    public IEventLog EventLog =>
      ExternalServices.SystemEventLog;

    /// <summary>
    /// Gets or sets the base folder path for export output.
    /// </summary>
    /// <value>The export base folder path.</value>
    public string ExportBaseFolderPath { get; set; }

    /// <summary>
    /// Gets the meta data information.
    /// </summary>
    /// <value>The meta data information.</value>
    public object Info { get; private set; }

    /// <summary>
    /// Gets a unique id for the current app instance.
    /// </summary>
    /// <value>The unique id for the current app instance.</value>
    public Guid InstanceId { get; }

    /// <summary>
    /// Gets the max number of threads.
    /// </summary>
    /// <value>The max number of threads.</value>
    public int MaxNumberOfThreads =>
      Properties.GetPropertyInteger("EVVITOR_MAX_NUMBER_OF_THREADS", 0);

    /// <summary>
    /// Gets the properties.
    /// </summary>
    /// <value>The properties.</value>
    public LegacyProperties Properties { get; private set; }

    /// <summary>
    /// Gets or sets the registered category nodes.
    /// </summary>
    /// <value>The registered category nodes.</value>
    public List<Tuple<string, string>> RegisteredCategoryNodes { get; set; }

    /// <summary>
    /// Gets the requested origin key.
    /// </summary>
    /// <value>The requested origin key.</value>
    public string RequestedOriginKey =>
      HttpContext.Current.Request.Params["guid"];

    /// <summary>
    /// Gets the role sub category id.
    /// </summary>
    /// <value>The role sub category id.</value>
    public string RoleSubCategoryId =>
      Properties.GetProperty("RoleSubCategoryId", "Role");

    /// <summary>
    /// Gets the rule set.
    /// </summary>
    /// <value>The rule set.</value>
    [Obsolete("This property is obsolete, please use the property WebApplication.Current.StorageContext.RuleSet")]
    public RuleSet RuleSet =>
      StorageContext?.RuleSet;

    /// <summary>
    /// Gets or sets the selected cultures.
    /// </summary>
    /// <value>The selected cultures.</value>
    public List<CultureInfo> SelectedCultures { get; set; }

    /// <summary>
    /// Gets or sets the selection containment.
    /// </summary>
    /// <value>The selection containment.</value>
    public SelectionContainment SelectionContainment { get; set; }

    /// <summary>
    /// Gets the storage context.
    /// </summary>
    /// <value>The storage context.</value>
    public StorageContext StorageContext { get; private set; }

    /// <summary>
    /// Gets the tenant.
    /// </summary>
    /// <value>The tenant.</value>
    public string Tenant { get; private set; }

    /// <summary>
    /// Gets the web export configuration.
    /// </summary>
    /// <value>The web export configuration.</value>
    public WebExportSection WebExport { get; private set; }

    /// <summary>
    /// Gets the system admin application.
    /// </summary>
    /// <value>The system admin application.</value>
    public static WebApplication SysAdminApplication =>
      _sysAdminApplication;

    /// <summary>
    /// Yields every route value as a string, including the storage collection, tenant and role
    /// values, in route order.
    /// </summary>
    public IEnumerable<string> Filters =>
      GetCurrentRouteData()
        .CheckNull()
        .Select(r => $"{ r.Value }");

    #endregion

    #region Non-public constructors, static methods

    /// <summary>
    /// Returns null when there is no HttpContext. Otherwise it returns the request's route values
    /// if they are non-empty, or else the values from matching the route table. Any exception
    /// yields an empty dictionary instead, so callers must handle both null and empty.
    /// </summary>
    static RouteValueDictionary GetCurrentRouteData()
    {
      try
      {
        HttpContext httpContext = HttpContext.Current;
        if (httpContext == null)
        {
          return null;
        }
        RouteValueDictionary result = httpContext.Request?.RequestContext?.RouteData?.Values;
        if (result.IsNotEmpty())
        {
          return result;
        }
        RouteData routeData = RouteTable.Routes.GetRouteData(new HttpContextWrapper(httpContext));
        return routeData?.Values;
      }
      catch (Exception)
      {
      }
      return new RouteValueDictionary();
    }

    /// <summary>
    /// The value is returned only when it is stored as a T; a value of another type gives the
    /// default, without any conversion.
    /// </summary>
    static T GetCurrentRouteData<T>(string key, T defaultValue = default)
    {
      RouteValueDictionary routeData = GetCurrentRouteData();
      if (routeData == null)
      {
        return defaultValue;
      }

      if (!routeData.TryGetValue(key, out object obj))
      {
        return defaultValue;
      }

      if (obj is T v)
      {
        return v;
      }

      return defaultValue;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WebApplication" /> class.
    /// </summary>
    /// <param name="storageCollection">The storage collection.</param>
    /// <param name="tenant">The tenant.</param>
    /// <param name="storageContext">The storage context.</param>
    /// <param name="info">The information.</param>
    WebApplication(string storageCollection, string tenant, StorageContext storageContext, object info = null)
    {
      InstanceId = Guid.NewGuid();
      Tenant = tenant;
      Info = info;
      // The lambdas read StorageContext, WebExport and CurrentCulture at lookup time. This matters
      // because WebExport is assigned further down and may stay null.
      Properties = new LegacyProperties(() => StorageContext, () => WebExport?.WebSite?.SiteProperties, () => CurrentCulture);
      // The context gets a back reference to this application.
      StorageContext = storageContext;
      if (StorageContext != null)
        StorageContext.Application = this;

      ConfigInitException = null;
      try
      {
        // Outside a hosted ASP.NET app domain no web configuration is read. WebExport then stays
        // null and no exception is recorded.
        if (HttpRuntime.AppDomainAppId == null)
          return;
        // The WebExport section is read from the configuration under ~/Custom.
        WebExport = WebConfigurationManager.GetSection("WebExport", "~/Custom") as WebExportSection;
      }
      catch (Exception ex)
      {
        // The exception is kept instead of thrown, so construction still succeeds, including the
        // static system-admin instance.
        ConfigInitException = ex;
      }
    }

    #endregion

    #region Public static members

    /// <summary>
    /// Disposes the application, loaded model server connections and web applications for all storage collections.
    /// </summary>
    public static void DisposeAll()
    {
      // Disposing closes storages but leaves every entry in the dictionaries.
      _sysAdminApplication?.Dispose();
      foreach (KeyValuePair<string, ThreadsafeDictionary<string, WebApplication>> storageCollection in _applications)
      {
        foreach (KeyValuePair<string, WebApplication> application in storageCollection.Value)
        {
          application.Value.Dispose();
        }
      }
    }

    /// <summary>
    /// Every call resolves Current again, which may reopen a storage. It returns null when there is
    /// no web export, when the key is null, or when the site has no such property.
    /// </summary>
    public static Func<string, string> FallbackPropertyProvider { get; } =
      propertyKey =>
      {
        if (Current != null)
        {
          if (Current.WebExport != null)
          {
            if (propertyKey != null)
            {
              KeyValueConfigurationElement ele = Current.WebExport.WebSite.SiteProperties[propertyKey];
              if (ele != null)
              {
                return ele.Value;
              }
            }
          }
        }
        return null;
      };
    #endregion

    #region Public methods

    /// <summary>
    /// Creates the diagram renderer.
    /// </summary>
    /// <param name="typeName">Name of the type of the renderer.</param>
    /// <param name="renderingArgs">The rendering arguments.</param>
    /// <returns></returns>
    public object CreateDiagramRenderer(string typeName, params object[] renderingArgs)
    {
      SortedDictionary<string, object> options = null;

      // Tailoring options are built only when tailoring is enabled. Otherwise null options are
      // passed to the factory.
      if (Current.Properties.GetPropertyBoolean("TailoringEnabled", false))
      {
        options = new SortedDictionary<string, object>();
        options["TailoringAttributeType"] = Current.Properties.GetProperty("TailoringAttributeName", "AT_STATE_1");
        options["TailoringAttributeValue"] = Current.Properties.GetProperty("TailoringAttributeValue", "AVT_IN_PROC");
        options["InactiveColor"] = Current.Properties.InactiveColor;
        options["TailorIfModelIsEmpty"] = Current.Properties.GetPropertyBoolean("TailorIfModelIsEmpty", fallback: true);
      }

      // A diagram counts as selected only when it is non-null and its origin key passes
      // IsInSelection.
      return Base.Rendering.DiagramRendererFactory.CreateDiagramRenderer(typeName,
        d => d != null && IsInSelection(d.OriginKey),
        options,
        renderingArgs);
    }

    /// <summary>
    /// Creates the diagram renderer.
    /// </summary>
    /// <param name="typeName">Name of the type of the renderer.</param>
    /// <param name="renderingOptions">The rendering options.</param>
    /// <param name="renderingArgs">The rendering arguments.</param>
    /// <returns></returns>
    public object CreateDiagramRenderer(string typeName, SortedDictionary<string, object> renderingOptions, params object[] renderingArgs)
    {
      return Base.Rendering.DiagramRendererFactory.CreateDiagramRenderer(
        typeName,
        d => d != null && IsInSelection(d.OriginKey),
        renderingOptions,
        renderingArgs);
    }

    /// <summary>
    /// Disposes the application by closing the storage of its storage context.
    /// </summary>
    public void Dispose()
    {
      // Only a valid context has its storage closed.
      if ((StorageContext != null) && StorageContext.IsValid)
      {
        StorageUtility.Close(StorageContext.Storage, false);
      }
    }

    /// <summary>
    /// This is built on the first GetChildrenFilter call and reused afterwards.
    /// </summary>
    Dictionary<string, Predicate<IEntity>> _childrenFilter;

    /// <summary>
    /// Gets the children filter.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public Predicate<IEntity> GetChildrenFilter(string name)
    {
      if (_childrenFilter == null)
      {
        var dict = new Dictionary<string, Predicate<IEntity>>(StringComparer.OrdinalIgnoreCase);
        // Only the "viewer" filter is registered. An entity passes when AT_STATE_1 is AVT_RELEASED
        // or has no value, since a null value counts as released. A shape is judged by its item,
        // and a shape without an item is rejected.
        dict.Add(ExportSubFolderName, i =>
        {
          if (i == null)
          {
            return false;
          }
          if (i is IShape)
          {
            if ((i as IShape).Item == null)
            {
              return false;
            }
            return "AVT_RELEASED".Equals((i as IShape).Item.GetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture) ?? "AVT_RELEASED");
          }
          return "AVT_RELEASED".Equals(i.GetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture) ?? "AVT_RELEASED");
        });
        _childrenFilter = dict;
      }

      // A blank or unregistered name gives a filter that accepts everything.
      if (string.IsNullOrWhiteSpace(name) || !_childrenFilter.ContainsKey(name))
      {
        return p => true;
      }

      return _childrenFilter[name];
    }

    public class NavigationPoint
    {
      public string CssClass { get; set; }

      public string DetailId { get; set; }

      public string DetailUrl { get; set; }

      public IEntity Entity { get; set; }

      public string Id { get; set; }

      public string MainId { get; set; }

      public string MainUrl { get; set; }

      public object Tag { get; set; }

      public string Title { get; set; }
    };

    /// <summary>
    /// Gets the custom renderer factory.
    /// </summary>
    /// <param name="hint">The hint.</param>
    /// <param name="supportedDiagramTypes">The supported diagram types.</param>
    /// <returns></returns>
    public ICustomRendererFactory GetCustomRendererFactory(string hint, out List<string> supportedDiagramTypes)
    {
      supportedDiagramTypes = null;
      string providerListKey = "CustomRendererFactorySupportedDiagramTypes";
      string providerKey = "CustomRendererFactory";

      try
      {
        // A hint "x" reads keys such as "CustomRendererFactory:x". A null or empty hint reads the
        // bare keys.
        string keySuffix = hint ?? string.Empty;
        if (!string.IsNullOrEmpty(keySuffix))
          keySuffix = ":" + keySuffix;

        // get supported diagram types
        string configValue = Properties.GetProperty(providerListKey + keySuffix, null);
        if (configValue != null)
        {
          // The type list may be separated by commas, spaces or both; empty parts are dropped.
          string[] diagramTypes = configValue.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);
          if (diagramTypes != null && diagramTypes.Length > 0)
          {
            supportedDiagramTypes = new List<string>();
            supportedDiagramTypes.AddRange(diagramTypes);
          }
        }

        // create custom renderer
        string customRendererFactoryType = Properties.GetProperty(providerKey + keySuffix, null);
        if (customRendererFactoryType != null && !string.IsNullOrEmpty(customRendererFactoryType))
        {
          // Type.GetType resolves a name without an assembly only from the calling assembly or
          // mscorlib. An unresolved name returns null without logging.
          Type type = Type.GetType(customRendererFactoryType);
          if (type != null)
          {
            // A type that does not implement ICustomRendererFactory gives null through the "as"
            // cast.
            return (Activator.CreateInstance(type) as ICustomRendererFactory);
          }
        }
      }
      catch (Exception ex)
      {
        // Failures are logged and the method returns null. supportedDiagramTypes may already be
        // filled when this happens.
        EventLog.LogEvent(typeof(WebApplication),
          System.Diagnostics.TraceEventType.Warning,
          0,
          "Error initializing custom renderer factory '{0}': {1}",
          hint,
          ex.Message);
        EventLog.LogEvent(typeof(WebApplication),
          System.Diagnostics.TraceEventType.Verbose,
          0,
          "{0}",
          ex.StackTrace);
      }

      return null;
    }

    /// <summary>
    /// Gets the custom renderer factory hints.
    /// </summary>
    /// <param name="diagramType">Type of the diagram.</param>
    /// <param name="role">The role.</param>
    /// <returns></returns>
    public List<string> GetCustomRendererFactoryHints(string diagramType, Role? role = null)
    {
      List<string> hints = new List<string>();

      // Hints are the suffixes of every property key that starts with "CustomRendererFactory:".
      foreach (string key in Properties.AllKeys.Where(k => k.StartsWith("CustomRendererFactory:")))
      {
        string hint = key.Substring("CustomRendererFactory:".Length);
        if (role.HasValue)
        {
          // check roles
          string roles = Properties.GetProperty("CustomRendererFactorySupportedRoles:" + hint, null);
          // This is a substring test on the configured role list. When no role list is configured,
          // every role is accepted.
          if (roles != null && !roles.Contains(role.ToString()))
          {
            continue; // does not support this role
          }
        }

        // The title falls back to the hint itself, so any non-empty hint passes this check.
        if (!string.IsNullOrEmpty(GetCustomRenderFactoryTitle(hint, CurrentCulture) ?? hint))
        {
          // check diagram types
          bool containsType = false;
          // Types are matched exactly, with case sensitivity. When no type list is configured, any
          // diagram type is accepted.
          string diagramTypes = Properties.GetProperty("CustomRendererFactorySupportedDiagramTypes:" + hint, null);
          if (diagramTypes != null)
          {
            string[] supportedTypes = diagramTypes.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (supportedTypes != null)
            {
              foreach (string type in supportedTypes)
              {
                if (type == diagramType)
                {
                  containsType = true;
                  break;
                }
              }
            }
          }
          else
          {
            // if no types specified ... accept
            containsType = true;
          }

          if (containsType)
          {
            hints.Add(hint);
          }
        }
      }

      return hints;
    }

    /// <summary>
    /// Gets the custom render factory title.
    /// </summary>
    /// <param name="hint">The hint.</param>
    /// <param name="culture">The culture.</param>
    /// <returns></returns>
    public string GetCustomRenderFactoryTitle(string hint, CultureInfo culture)
    {
      // The key has the form "CustomRendererFactoryTitle:{hint}:{LCID}". A null culture leaves the
      // key ending in a colon.
      return Properties.GetProperty(string.Format("CustomRendererFactoryTitle:{0}:{1}", hint ?? string.Empty, culture != null ? culture.LCID.ToString() : string.Empty), null);
    }

    /// <summary>
    /// Determines whether the specified origin key is in selection.
    /// </summary>
    /// <param name="originKey">The origin key.</param>
    /// <returns> <c>true</c> if the specified origin key is in selection; otherwise, <c>false</c>.</returns>
    public bool IsInSelection(string originKey)
    {
      // A configured containment delegate takes precedence over the storage lookup.
      if (SelectionContainment != null)
      {
        return SelectionContainment(originKey);
      }
      // Otherwise an origin key is in selection when the storage maps it to a primary key.
      return StorageContext.IsValid && StorageContext.Storage.GetPrimaryKeyByOriginKey(originKey) != null;
    }

    /// <summary>
    /// Layouts the diagram.
    /// </summary>
    /// <param name="diagram">The diagram.</param>
    /// <param name="token">The token.</param>
    /// <param name="filterName">The filter name.</param>
    /// <exception cref="ParameterException">diagram</exception>
    public void LayoutDiagram(IDiagram diagram, ContextToken token, string filterName = null)
    {
      if (diagram == null)
      {
        throw new ParameterException("diagram", "LayoutDiagram");
      }

      // With no name given, the released-only "viewer" filter is used.
      if (string.IsNullOrWhiteSpace(filterName))
      {
        filterName = ExportSubFolderName;
      }

      Facet facet = token?.Facet;
      if (facet == null && StorageContext.Rules != null)
      {
        facet = StorageContext.Rules.DetermineFacet(diagram);
      }

      Predicate<IEntity> filter = GetChildrenFilter(filterName);
      // Shapes that pass the filter get default rendering; all others get none.
      LayoutingHelper.LayoutDiagram(diagram, facet, s => filter?.Invoke(s) ?? true ? LayoutingHelper.RenderShapePredicate.Default : LayoutingHelper.RenderShapePredicate.None, token: token);
    }

    /// <summary>
    /// Reset this instance.
    /// </summary>
    public void Reset()
    {
      StorageContext?.Compile();
    }

    /// <summary>
    /// Saves the image.
    /// </summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="stream">The stream.</param>
    /// <param name="scaling">The scaling.</param>
    /// <param name="clipBounds">The clip bounds.</param>
    /// <param name="referenceDiagram">The reference diagram.</param>
    /// <param name="referenceCulture">The reference culture.</param>
    /// <param name="options">The options.</param>
    public void SaveImage(Framework.Canvas.ICanvas canvas, Stream stream, float scaling, System.Drawing.RectangleF clipBounds, IDiagram referenceDiagram, CultureInfo referenceCulture, SortedDictionary<string, object> options = null)
    {
      var renderingOptions = Base.Rendering.DiagramRendererFactory.CreateDiagramRendererOptions(
        d => d != null && IsInSelection(d.OriginKey),
        options);

      // Each side of the clip is raised to at least 100. For example, 40 x 300 becomes 100 x 300.
      clipBounds.Width = clipBounds.Width < 100f ? 100f : clipBounds.Width;
      clipBounds.Height = clipBounds.Height < 100f ? 100f : clipBounds.Height;

      Base.Rendering.StandardDiagramRenderer.SaveImage(
        canvas,
        stream,
        scaling,
        clipBounds,
        referenceDiagram,
        referenceCulture,
        renderingOptions);
    }

    /// <summary>
    /// Gets the web application.
    /// </summary>
    /// <param name="storageCollection">The storage collection.</param>
    /// <param name="tenant">The tenant.</param>
    /// <returns></returns>
    /// <exception cref="System.ApplicationException">Storage collection not found or not created!</exception>
    public static WebApplication GetWebApplication(string storageCollection, string tenant)
    {
      // The system-admin key pair always returns the shared instance.
      if ("_sysadmin".Equals(storageCollection, StringComparison.InvariantCultureIgnoreCase)
        && "_admin".Equals(tenant, StringComparison.InvariantCultureIgnoreCase))
      {
        return _sysAdminApplication;
      }

      StorageCollectionMetaData info = StorageCollectionMetaData.Get(SysAdminApplication.StorageContext, storageCollection);

      // The storage collection must exist and be created before any application is built for it.
      if (info == null || !info.IsCreated)
      {
        throw new ApplicationException("Storage collection not found or not created!");
      }

      ThreadsafeDictionary<string, WebApplication> storageCollectionApplications = _applications.GetOrAdd(storageCollection,
        k => new ThreadsafeDictionary<string, WebApplication>(StringComparer.OrdinalIgnoreCase));
      // The collection-level application is stored under "_admin" in the collection's own
      // dictionary. It is created once, with its storage resolved through the storage selection
      // service.
      WebApplication storageCollectionApplication = storageCollectionApplications.GetOrAdd("_admin",
        adminKey =>
        {
          LoggingUtility.LogVerbose(info.EventLog, 0, "Process \"{ProcessName}\" ({Id}) started: {StartTime}",
            System.Diagnostics.Process.GetCurrentProcess().ProcessName,
            System.Diagnostics.Process.GetCurrentProcess().Id,
            System.Diagnostics.Process.GetCurrentProcess().StartTime);

          LoggingUtility.LogVerbose(info.EventLog, 0, "storageCollection : {storageCollection}", storageCollection);
          LoggingUtility.LogVerbose(info.EventLog, 0, "ServiceLocator.Current != null : {Bool}", ServiceLocator.Current != null);
          var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
          LoggingUtility.LogVerbose(info.EventLog, 0, "StorageSelectionService != null : {Bool}", storageSelectionService != null);
          if (storageSelectionService.TryGetStorageCollection(info, out IStorageProvider provider, out IStorage storage))
          {
            return new WebApplication(storageCollection, adminKey, StorageContext.Create(provider, info, storage), info);
          }
          throw new ApplicationException("Storage collection not found!");
        });

      // The tenant "_admin" means the collection-level application itself.
      if ("_admin".Equals(tenant, StringComparison.InvariantCultureIgnoreCase))
      {
        return storageCollectionApplication;
      }

      // Tenant metadata is read on every call, even when the application is already cached.
      StorageMetaData tenantInfo = StorageMetaData.Get(storageCollectionApplication.StorageContext, tenant);

      return storageCollectionApplications.GetOrAdd(tenant,
        tenantKey =>
        {
          try
          {
            return new WebApplication(storageCollection, tenantKey, TenantContext.CreateAndOpen(
                storageCollectionApplication.StorageContext,
                info,
                tenantInfo,
                null
                ), tenantInfo);
          }
          catch (Exception ex)
          {
            // Errors are logged to the tenant's event log and rethrown to the caller.
            tenantInfo.EventLog.LogException(ex, 0,
              "Error on creating web application for this tenant");
            throw;
          }
        }
        );
    }

    /// <summary>
    ///   Gets the web application based on an existing storage.
    /// </summary>
    /// <param name="storageCollection">The storage collection.</param>
    /// <param name="storageCollectionStorageProvider"></param>
    /// <param name="storageCollectionStorage"></param>
    /// <exception cref="ApplicationException">Storage collection not found or not created!</exception>
    /// <returns>The web application.</returns>
    public static WebApplication GetWebApplication(string storageCollection, IStorageProvider storageCollectionStorageProvider, IStorage storageCollectionStorage)
    {
      // This overload checks only that the metadata exists, not that it is created.
      StorageCollectionMetaData info = StorageCollectionMetaData.Get(SysAdminApplication.StorageContext, storageCollection);

      if (info == null)
      {
        throw new ApplicationException("Storage collection not found or not created!");
      }

      return _applications.GetOrAdd(storageCollection,
        k => new ThreadsafeDictionary<string, WebApplication>(StringComparer.OrdinalIgnoreCase))
        .GetOrAdd("_admin",
          adminKey =>
          {
            ServiceLocator.Current.GetService<IStorageSelectionService>();
            return new WebApplication(
              storageCollection,
              adminKey,
              StorageContext.Create(storageCollectionStorageProvider, info, storageCollectionStorage),
              info
            );
          });

    }

    /// <summary>
    /// Gets the web application based on an existing storage collection context and existing storage.
    /// </summary>
    /// <param name="storageCollectionContext">The storage collection context.</param>
    /// <param name="tenant">The tenant.</param>
    /// <param name="tenantStorage"></param>
    /// <returns>The web application.</returns>
    public static WebApplication GetWebApplication(StorageCollectionContext storageCollectionContext, string tenant, IStorage tenantStorage)
    {
      StorageMetaData tenantInfo = StorageMetaData.Get(storageCollectionContext, tenant);

      // The outer key here is the collection metadata Id.
      return _applications.GetOrAdd(storageCollectionContext.StorageCollectionMetaData.Id,
        k => new ThreadsafeDictionary<string, WebApplication>(StringComparer.OrdinalIgnoreCase))
        .GetOrAdd(tenant,
          tenantKey => new WebApplication(
            storageCollectionContext.StorageCollectionMetaData.Id,
            tenantKey,
            TenantContext.CreateAndOpen(
              storageCollectionContext,
              storageCollectionContext.StorageCollectionMetaData,
              tenantInfo,
              tenantStorage),
            tenantInfo
        ));
    }

    /// <summary>
    /// Gets the web application based on an existing storage collection context.
    /// </summary>
    /// <param name="storageCollectionContext">The storage collection context.</param>
    /// <param name="tenant">The tenant.</param>
    /// <returns>The web application.</returns>
    public static WebApplication GetWebApplication(StorageCollectionContext storageCollectionContext, string tenant)
    {
      StorageMetaData tenantInfo = StorageMetaData.Get(storageCollectionContext, tenant);

      return _applications.GetOrAdd(storageCollectionContext.StorageCollectionMetaData.Id,
        k => new ThreadsafeDictionary<string, WebApplication>(StringComparer.OrdinalIgnoreCase))
        .GetOrAdd(tenant,
          tenantKey => new WebApplication(
            storageCollectionContext.StorageCollectionMetaData.Id,
            tenantKey,
            TenantContext.CreateAndOpen(
              storageCollectionContext,
              storageCollectionContext.StorageCollectionMetaData,
              tenantInfo,
              null),
            tenantInfo
        ));
    }
    #endregion

    #region Internal members

    /// <summary>
    /// Unloading a collection removes only its "_admin" entry; tenant entries stay.
    /// </summary>
    internal static bool Unload(string storageCollectionContextId)
    {
      return Unload(storageCollectionContextId, "_admin");
    }

    internal static bool Unload(string storageCollectionContextId, string tenantContextId)
    {
      // An unknown collection gets an empty dictionary added, and the removal then returns false.
      var applications = _applications.GetOrAdd(storageCollectionContextId, _ => new ThreadsafeDictionary<string, WebApplication>(StringComparer.OrdinalIgnoreCase));
      return applications.TryRemove(tenantContextId);
    }

    /// <summary>
    /// A collection context is tested before a tenant context. Any other context is compared with
    /// the system-admin one.
    /// </summary>
    internal static void Unload(StorageContext storageContext)
    {
      StorageCollectionContext storageCollection = storageContext as StorageCollectionContext;
      if (storageCollection != null)
      {
        Unload(storageCollection.StorageCollectionId);
        return;
      }

      TenantContext tenant = storageContext as TenantContext;
      if (tenant != null)
      {
        Unload(tenant.StorageCollectionId, tenant.StorageId);
        return;
      }

      // Clearing the field makes Current and SysAdminApplication return null afterwards.
      if (storageContext == _sysAdminApplication.StorageContext)
      {
        _sysAdminApplication = null;
      }
    }

    #endregion
  }
}
