using ComponentModelTypeDescriptor = System.ComponentModel.TypeDescriptor;
using ControllerContext = System.Web.Mvc.ControllerContext;
using PropertyDescriptor = System.ComponentModel.PropertyDescriptor;
using Regex = System.Text.RegularExpressions.Regex;
using RouteValueDictionary = System.Web.Routing.RouteValueDictionary;
using WebPageBase = System.Web.WebPages.WebPageBase;
using WebPageRenderingBase = System.Web.WebPages.WebPageRenderingBase;
using WebResult = System.Web.WebPages.HelperResult;

namespace System.Web
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Web.Http;
  using System.Web.Http.Controllers;
  using System.Web.Http.WebHost;
  using System.Web.Mvc;
  using System.Web.Routing;
  using Newtonsoft.Json;
  using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
  using Evvitor.Base.Framework.FrameworkServices.Utilities;
  using Evvitor.Base.WebUtilities;
  using ApplicationUtility = Evvitor.ApplicationUtility;
  using IContext = Evvitor.Base.Framework.Services.ContextService.IContext;

  /// <summary>
  /// Helper classed to generate layout urls.
  /// </summary>
  public static class LayoutHelpers
  {
    /// <summary>
    /// Gets the base URL.
    /// </summary>
    /// <param name="webPage">The web page.</param>
    /// <returns>A string that represents the base URL.</returns>
    public static string GetBaseUrl(this WebPageRenderingBase webPage)
    {
      // Authority includes the port when it is not the scheme's default, e.g. "example.org:8080".
      var request = webPage.Request;
      var host = request.Url.Authority;

      // If a reverse proxy header was set then this might override the actual host
      // This is needed to make the password reset switchable for external and intern domains which both reach the same web application
      var reverseProxyHeader = System.Web.Configuration.WebConfigurationManager.AppSettings["ReverseProxyRequestHostHeader"];
      // The host is replaced only when both the setting and the named header are non-blank. The
      // scheme always comes from the request URL, never from the header.
      if (!string.IsNullOrWhiteSpace(reverseProxyHeader))
      {
        var reverseProxyHost = request.Headers[reverseProxyHeader];
        if (!string.IsNullOrWhiteSpace(reverseProxyHost))
        {
          host = reverseProxyHost;
        }
      }

      var virtualPath = HttpRuntime.AppDomainAppVirtualPath;
      return string.Format("{0}://{1}{2}", request.Url.Scheme, host, virtualPath);
    }

    /// <summary>
    /// Gets the combined view layout.
    /// </summary>
    /// <param name="view">The view.</param>
    /// <param name="viewDefinitionName">Name of the view definition.</param>
    /// <param name="template">The template.</param>
    /// <returns>WebResult.</returns>
    public static WebResult GetCombinedView(this ICombinedFacetView view, string viewDefinitionName, Func<IFacetViewRef, WebResult> template)
    {
      // Nothing runs until the result is written, so the filtered refs are read at write time, not
      // when this method is called.
      return new WebResult(writer =>
      {
        // With no visible refs nothing is written, not even the wrapper element.
        if (Evvitor.LinqUtility.IsEmpty(Evvitor.RuleSetHelper.GetFilteredFacetViewRefs(view, WebApplication.Current.StorageContext)))
        {
          return;
        }

        int nested = 0;
        // The filter is evaluated again here and once more for the count. The three results agree
        // only if the filter returns the same refs each time.
        foreach (var v in Evvitor.RuleSetHelper.GetFilteredFacetViewRefs(view, WebApplication.Current.StorageContext))
        {
          // The wrapper opens once, before the first ref, so nested ends as 0 or 1 and matches the
          // closing loop below.
          if (nested == 0)
          {
            int dividerSize = view.HideSplitter ? 0 : 5;
            // Doubled braces escape string.Format. With a splitter this yields ui-layout="{ flow:
            // 'column', 'dividerSize': 5 }".
            string dividerSizeString = string.Format("ui-layout=\"{{ flow: 'column', 'dividerSize': {0} }}\"", dividerSize);
            // The last init argument is the number of filtered refs. viewDefinitionName must not
            // be null because it is lower-cased.
            writer.Write(string.Format("<div {0} ui-layout-state-handler pz-combined-view=\"{1}\" ng-init=\"initCombinedView('{2}', '{3}', {4})\" class=\"PZ-Combined-View\">", dividerSizeString, view.Key, viewDefinitionName.ToLowerInvariant(), view.FacetType.Name, Evvitor.RuleSetHelper.GetFilteredFacetViewRefs(view, WebApplication.Current.StorageContext).Count()));
            nested++;
          }

          template(v).WriteTo(writer);
        }

        // Closes exactly what was opened above: one element after any ref, none otherwise.
        for (; nested > 0; nested--)
        {
          writer.Write("</div>");
        }
      });
    }

    /// <summary>
    /// Typically, None, Left or Right string.
    /// This aligns text according to culture direction setting.
    /// </summary>
    /// <param name="webPage">Calling web page.</param>
    /// <returns></returns>
    public static string GetCssTextDirection(this WebPageBase webPage)
    {
      // Yields "direction:rtl;" for right-to-left UI cultures and "direction:ltr;" for every other
      // culture.
      return string.Format("direction:{0};", System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? "rtl" : "ltr");
    }

    /// <summary>
    /// Gets the date format.
    /// </summary>
    /// <returns></returns>
    public static string GetDateFormat()
    {
      // Uses the UI culture rather than the formatting culture, e.g. "M/d/yyyy" for en-US.
      return System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortDatePattern;
    }

    /// <summary>
    /// Gets the path to a layout file corresponding to the device type which is requesting the url.
    /// </summary>
    /// <param name="mobileDeviceUserAgents">The mobile device user agents.</param>
    /// <returns>A layout url to the client.</returns>
    public static string GetDynamicLayoutUrl(params string[] mobileDeviceUserAgents)
    {
      // Uses some standard mobile devices
      if (mobileDeviceUserAgents == null || mobileDeviceUserAgents.Length == 0)
      {
        // Null or empty input falls back to these tokens. Passing any token replaces all of them.
        mobileDeviceUserAgents = new string[] { "ipad", "iphone", "android" };
      }

      // Either the browser capabilities flag a mobile device or the user agent contains a token,
      // compared case-insensitively. A missing user agent makes the lifted comparison false, so
      // then only the capability flag counts. A current HttpContext is required.
      if (HttpContext.Current.Request.Browser.IsMobileDevice || mobileDeviceUserAgents.Any(d => HttpContext.Current.Request.UserAgent?.IndexOf(d, StringComparison.InvariantCultureIgnoreCase) > -1))
      {
        return "~/Views/Shared/_mLayout.cshtml";
      }
      else
      {
        return "~/Views/Shared/_Layout.cshtml";
      }
    }

    /// <summary>
    /// Gets the facet view reference settings.
    /// </summary>
    /// <param name="view">The view.</param>
    /// <param name="viewRef">The view reference.</param>
    /// <param name="i">The i.</param>
    /// <param name="role">The role.</param>
    /// <returns>The facet view reference settings.</returns>
    public static MvcHtmlString GetFacetViewRefSettings(this ICombinedFacetView view, IFacetViewRef viewRef, int i, Role role)
    {
      string keyParam = string.Concat("key=", viewRef.Key);
      string defaultViewParam = viewRef.IsDefault ? "pz-default-view" : string.Empty;
      // A width of 0 means no fixed size, and the client sizes the part itself.
      string initialSize = viewRef.Width != 0 ? string.Format("{0}px", viewRef.Width) : "auto";
      string initialSizeAsString = string.Concat("initial-size=\"", initialSize, "\"");
      // The minimum never exceeds the width: Width 300 with MinWidth 400 gives 300.
      int minSizeMaxSizeCorrectionFactor = viewRef.MinWidth > 0 && viewRef.MinWidth > viewRef.Width ? viewRef.Width : viewRef.MinWidth;
      // A positive minimum within 10px of the width is pulled down to Width - 10. For example,
      // Width 300 with MinWidth 295 or 400 gives 290, MinWidth 100 stays 100, and MinWidth 0 stays
      // 0.
      minSizeMaxSizeCorrectionFactor = minSizeMaxSizeCorrectionFactor > 0 && minSizeMaxSizeCorrectionFactor + 10 >= viewRef.Width ? viewRef.Width - 10 : minSizeMaxSizeCorrectionFactor;
      // The maximum is at least the width: MaxWidth 0 with Width 300 gives max-size="300px".
      string maxSize = string.Format("max-size=\"{0}px\"", Math.Max(viewRef.MaxWidth, viewRef.Width));
      string minSize = string.Format("min-size=\"{0}px\"", minSizeMaxSizeCorrectionFactor);
      // Only Viewer and Editor read a collapse setting, so any other role is never initially
      // collapsed. Missing settings count as not collapsed.
      bool initialCollapsed = (role == Role.Viewer && viewRef.ViewerSettings?.IsInitiallyCollapsed == true) || (role == Role.Editor && viewRef.EditorSettings?.IsInitiallyCollapsed == true);
      // Lower-cased so the attribute reads "true" or "false".
      string paramIsInitiallyCollapsed = string.Concat("initial-collapsed=\"", initialCollapsed.ToString().ToLower(), "\"");
      string collapsedGroupKey = null;
      // A group configured under the current role's settings wins. Otherwise the key is unique per
      // facet type, view and ref, e.g. "Order.main.details".
      if (role == Role.Viewer && viewRef.ViewerSettings?.CollapsedGroup != null)
      {
        collapsedGroupKey = viewRef.ViewerSettings.CollapsedGroup;
      }
      else if (role == Role.Editor && viewRef.EditorSettings?.CollapsedGroup != null)
      {
        collapsedGroupKey = viewRef.EditorSettings.CollapsedGroup;
      }
      else
      {
        // No collapsed group configured, setting it to facet key to force local storage
        collapsedGroupKey = view.FacetType.Name + "." + view.Key + "." + viewRef.Key;
      }
      string paramStorageGroupKey = string.Concat("storage-group-key=\"", collapsedGroupKey, "\"");
      // Parts are joined by single spaces, so a non-default ref leaves a double space. The key
      // value is written without quotes. Wrapping the string makes Razor emit it without encoding.
      return MvcHtmlString.Create(keyParam + " " + defaultViewParam + " " + initialSizeAsString + " " + maxSize + " " + minSize + " " + paramIsInitiallyCollapsed + " " + paramStorageGroupKey);
    }

    /// <summary>
    /// Gets the facet view reference settings.
    /// </summary>
    /// <param name="view">The view.</param>
    /// <param name="viewRef">The view reference.</param>
    /// <param name="role">The role.</param>
    /// <param name="isRow">If set to <c>true</c> [is row].</param>
    /// <returns>The facet view ref settings.</returns>
    public static MvcHtmlString GetLayoutFacetViewRefSettings(this LayoutFacetView view, LayoutFacetViewRef viewRef, Role role, bool isRow)
    {
      // A null ref yields no attributes instead of throwing.
      if (viewRef == null)
      {
        return MvcHtmlString.Empty;
      }

      string keyParam = string.Concat("key=", viewRef.Key);
      string defaultViewParam = viewRef.IsDefault ? "pz-default-view" : string.Empty;
      // Rows size by height and columns by width. The caller passes isRow from the parent's flow.
      int size = isRow ? viewRef.Height : viewRef.Width;
      string initialSize = size != 0 ? string.Format("{0}px", size) : "auto";
      string initialSizeAsString = string.Concat("initial-size=\"", initialSize, "\"");
      int maxSizeAsInteger = isRow ? viewRef.MaxHeight : viewRef.MaxWidth;
      int minSizeAsInteger = isRow ? viewRef.MinHeight : viewRef.MinWidth;
      // Unlike the combined-view overload, min and max are written as configured, with no clamping
      // against the initial size.
      string maxSize = string.Format("max-size=\"{0}px\"", maxSizeAsInteger);
      string minSize = string.Format("min-size=\"{0}px\"", minSizeAsInteger);
      bool initialCollapsed = (role == Role.Viewer && viewRef.ViewerSettings?.IsInitiallyCollapsed == true) || (role == Role.Editor && viewRef.EditorSettings?.IsInitiallyCollapsed == true);
      string paramIsInitiallyCollapsed = string.Concat("initial-collapsed=\"", initialCollapsed.ToString().ToLower(), "\"");
      string collapsedGroupKey = null;
      if (role == Role.Viewer && viewRef.ViewerSettings?.CollapsedGroup != null)
      {
        collapsedGroupKey = viewRef.ViewerSettings.CollapsedGroup;
      }
      else if (role == Role.Editor && viewRef.EditorSettings?.CollapsedGroup != null)
      {
        collapsedGroupKey = viewRef.EditorSettings.CollapsedGroup;
      }
      else
      {
        // No collapsed group configured, setting it to facet key to force local storage
        collapsedGroupKey = view.FacetType.Name + "." + view.Key + "." + viewRef.Key;
      }
      string paramStorageGroupKey = string.Concat("storage-group-key=\"", collapsedGroupKey, "\"");
      return MvcHtmlString.Create(keyParam + " " + defaultViewParam + " " + initialSizeAsString + " " + maxSize + " " + minSize + " " + paramIsInitiallyCollapsed + " " + paramStorageGroupKey);
    }

    /// <summary>
    /// Gets the facetview layout.
    /// </summary>
    /// <param name="view">The view.</param>
    /// <param name="context">The context.</param>
    /// <param name="template">The template.</param>
    /// <returns>A html represenation of the view.</returns>
    public static WebResult GetLayoutView(this LayoutFacetView view, IContext context, Func<FacetView, WebResult> template)
    {
      // Parses as (view?.HideSplitter ?? false) ? 0 : 5.
      int hideSplitter = view?.HideSplitter ?? false ? 0 : 5;
      // The fragment starts with a comma so it can follow flow. With no view it is null, and
      // concatenating null adds nothing.
      var dividerSizeString = view == null ? null : string.Format(", 'dividerSize': {0}", hideSplitter);

      // The local functions capture view, and nothing is written until the result itself is
      // written.
      return new WebResult(WriteLayout);

      void WriteLayout(IO.TextWriter writer)
      {
        // The root is neither a row nor wrapped in a container. A null view or layout writes
        // nothing.
        WriteLayoutPart(view?.Layout, writer, false, true);
      }

      void WriteLayoutPart(LayoutFacetViewPartOfLayout layout, IO.TextWriter writer, bool isRow, bool isRoot)
      {
        if (layout == null)
        {
          return;
        }

        // The role comes from the "data" route value and is read again for every part. A missing
        // value is parsed as an empty string, and a non-string value makes the cast throw.
        Role role = ApplicationUtility.ParseRole((string)HttpContext.Current?.Request?.RequestContext?.RouteData?.Values["data"] ?? string.Empty);
        MvcHtmlString layoutSettingsHtml = MvcHtmlString.Empty;
        // Refs use their own sizing rules, while row and column containers take size, min and max
        // straight from the part.
        if (layout is LayoutFacetViewRef)
        {
          layoutSettingsHtml = view.GetLayoutFacetViewRefSettings(layout as LayoutFacetViewRef, role, isRow);
        }
        else
        {
          // Theoretically it is possible not to set width of a column layout, but this will foul up all midio sizes for the siblings.
          string initialSize = layout.Size != 0 ? string.Format("{0}px", layout.Size) : "auto";
          layoutSettingsHtml = MvcHtmlString.Create(string.Format("initial-size=\"{0}\" min-size=\"{1}px\" max-size=\"{2}px\" ", initialSize, layout.MinSize, layout.MaxSize));
        }

        // The root gets no container element, so its own settings are not written.
        if (!isRoot)
        {
          writer.Write(string.Format("<div ui-layout-container {0}>", layoutSettingsHtml));
        }

        // Only the root element carries the combined-view key.
        string paramIsRoot = isRoot ? "pz-combined-view=\"" + view.Key + "\"" : string.Empty;

        if (layout is LayoutFacetViewColumnLayout columnLayout)
        {
          // Children of a column are sized by width, so isRow is false for them.
          writer.Write("<div ui-layout=\"{flow: 'column'" + dividerSizeString + " }\" class=\"PZ-UI-Layout-Column\" " + paramIsRoot + ">");

          foreach (var layoutPart in columnLayout.Items)
          {
            WriteLayoutPart(layoutPart, writer, false, false);
          }

          writer.Write("</div>");
        }
        else if (layout is LayoutFacetViewRowLayout rowLayout)
        {
          writer.Write("<div ui-layout=\"{flow: 'row'" + dividerSizeString + " }\" class=\"PZ-UI-Layout-Row\" " + paramIsRoot + ">");

          foreach (var layoutPart in rowLayout.Items)
          {
            // Children of a row are sized by height.
            WriteLayoutPart(layoutPart, writer, true, false);
          }

          writer.Write("</div>");
        }
        else // must be a ref
        {
          // Any part that is neither a column nor a row lands here. A ref whose key is not among
          // the facet type's views writes nothing inside its container.
          if (layout is LayoutFacetViewRef layoutRef && view.FacetType.FacetViews.TryGetValue(layoutRef.Key, out FacetView value))
          {
            FacetView layoutFacetView = value;
            // The last init argument is always 0.
            writer.Write(string.Format("<div ui-layout-state-handler pz-layout-view=\"{0}\" ng-init=\"initLayoutView('{1}', '{2}', {3})\">", view.Key, view.Key.ToLowerInvariant(), view.FacetType.Name, 0));

            // Formatting instead of ToString turns a null type into an empty string.
            var facetViewType = string.Format("{0}", layoutFacetView.Type);
            writer.Write("<div class=\"ui-layout-controller\">");
            // Values are written between single quotes without encoding.
            writer.Write("<pz-view facet-name='" + view.FacetType.Name + "' facet-view-key='" + layoutRef.Key + "' facet-view-type='" + facetViewType.ToLowerInvariant() + "' scope-key='" + layoutRef.Scope + "'></pz-view>");
            writer.Write("</div>");

            writer.Write("</div>");
          }
        }

        // Closes the container opened above. Both checks must test isRoot the same way so the tags
        // pair up.
        if (!isRoot)
        {
          writer.Write("</div>");
        }
      }
    }

    /// <summary>
    /// Maps the routes.
    /// </summary>
    /// <typeparam name="TApiController"></typeparam>
    /// <param name="routes">The routes.</param>
    /// <param name="url">The URL.</param>
    /// <param name="defaults">The defaults.</param>
    /// <param name="withSessionState">if set to <c>true</c> [with session state].</param>
    /// <param name="logStatistics">Marks the route (data token "LogStatistics") for request statistics.</param>
    /// <returns>Route.</returns>
    public static Route MapApplicationHttpRoute<TApiController>(this RouteCollection routes, string url, object defaults = null, bool withSessionState = false, bool logStatistics = false) where TApiController : IHttpController
    {
      // Replace removes every "Controller" occurrence, not only the suffix; "OrderController"
      // gives "Order".
      string controllerName = typeof(TApiController).Name.Replace("Controller", string.Empty);
      // The URL hash keeps names distinct when one controller serves several URLs. Mapping the
      // same controller and URL twice gives the same name, and RouteCollection rejects that as a
      // duplicate.
      string routeName = "API_" + controllerName + "_" + Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.GetMD5Hash(url);
      var route = routes.MapHttpRoute(routeName, url, defaults);

      // Filled in place so any tokens MapHttpRoute already set are kept.
      if (route.DataTokens == null)
      {
        route.DataTokens = new RouteValueDictionary();
      }

      route.DataTokens["RouteName"] = routeName;
      // Limits controller lookup to the controller's own namespace.
      route.DataTokens["Namespaces"] = new[]
                                         {
                                           typeof(TApiController).Namespace
                                         };
      route.DataTokens["ControllerType"] = typeof(TApiController);
      route.DataTokens["LogStatistics"] = logStatistics;

      if (route.Defaults == null)
      {
        route.Defaults = new RouteValueDictionary();
      }

      // Forcing this default means the URL need not contain {controller}. It overrides any
      // controller given in defaults.
      route.Defaults["controller"] = controllerName;

      if (withSessionState)
      {
        // Without this the route keeps the Web API handler, which does not load session state.
        route.RouteHandler = SessionHttpControllerRouteHandlerInstance.Value;
      }

      return route;
    }

    /// <summary>
    /// One handler instance serves all session routes. Lazy creates it thread-safely on first use.
    /// </summary>
    private static Lazy<SessionHttpControllerRouteHandler> SessionHttpControllerRouteHandlerInstance = new Lazy<SessionHttpControllerRouteHandler>(() => new SessionHttpControllerRouteHandler());

    /// <summary>
    /// Represents a class SessionHttpControllerRouteHandler.
    /// </summary>
    /// <seealso cref="System.Web.Http.WebHost.HttpControllerRouteHandler" />
    public class SessionHttpControllerRouteHandler : HttpControllerRouteHandler
    {
      /// <summary>
      /// Gets called when [get HTTP handler].
      /// </summary>
      /// <param name="requestContext">The request context.</param>
      /// <returns>IHttpHandler.</returns>
      protected override IHttpHandler GetHttpHandler(RequestContext requestContext)
      {
        // The IRequiresSessionState marker on this handler makes ASP.NET load read-write session
        // state before the controller runs.
        return new SessionControllerHandler(requestContext.RouteData);
      }
    }

    /// <summary>
    /// Represents a SessionControllerHandler
    /// </summary>
    /// <seealso cref="System.Web.Http.WebHost.HttpControllerHandler" />
    /// <seealso cref="System.Web.SessionState.IRequiresSessionState" />
    /// <seealso cref="System.Web.Http.WebHost.HttpControllerHandler" />
    public class SessionControllerHandler : HttpControllerHandler, System.Web.SessionState.IRequiresSessionState
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="SessionControllerHandler"/> class.
      /// </summary>
      /// <param name="routeData">The route data.</param>
      public SessionControllerHandler(RouteData routeData)
        : base(routeData)
      {
      }
    }

    /// <summary>
    /// Maps an application route to an application MVC controller or an http api controller.
    /// </summary>
    /// <param name="routes">The routes.</param>
    /// <param name="name">The name.</param>
    /// <param name="url">The URL.</param>
    /// <param name="defaults">The defaults.</param>
    /// <param name="namespaces">The namespaces.</param>
    /// <returns>The registered route.</returns>
    public static Route MapApplicationRoute(this RouteCollection routes, string name, string url, object defaults, params string[] namespaces)
    {
      // Delegates with no constraints.
      return MapApplicationRoute(routes, name, url, defaults, null, namespaces);
    }

    /// <summary>
    /// Maps an application route to an application MVC controller or an http api controller.
    /// </summary>
    /// <param name="routes">The routes.</param>
    /// <param name="name">The name.</param>
    /// <param name="url">The URL.</param>
    /// <param name="defaults">The defaults.</param>
    /// <param name="constraints">The constraints.</param>
    /// <param name="namespaces">The namespaces.</param>
    /// <returns>The registered route.</returns>
    public static Route MapApplicationRoute(this RouteCollection routes, string name, string url, object defaults, object constraints, params string[] namespaces)
    {
      // Null defaults or constraints become empty dictionaries. UseNamespaceFallback false stops
      // MVC from searching other namespaces when none of the given ones holds the controller.
      var route = new Route(url, new RouteValueDictionary(defaults), new RouteValueDictionary(constraints ?? new { }), new Evvitor.Web.Interfaces.Routing.LocalizedRouteHandler())
      {
        DataTokens = new RouteValueDictionary(new { UseNamespaceFallback = false, RouteName = name, Namespaces = namespaces })
      };

      // Throws if the name is already registered.
      routes.Add(name, route);
      return route;
    }

    /// <summary>
    /// Maps an application route to an application MVC controller or an http api controller.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="name">The name.</param>
    /// <param name="url">The URL.</param>
    /// <param name="defaults">The defaults.</param>
    /// <param name="controllerNamespaces">The namespaces.</param>
    /// <returns>The registered route.</returns>
    public static Route MapApplicationRoute(this AreaRegistrationContext context, string name, string url, object defaults, params string[] controllerNamespaces)
    {
      // MapRoute already registers the route and sets the area tokens. Only the handler and two
      // tokens change afterwards, so the area tokens stay.
      var route = context.MapRoute(name, url, defaults, controllerNamespaces);
      route.RouteHandler = new Evvitor.Web.Interfaces.Routing.LocalizedRouteHandler();
      route.DataTokens["UseNamespaceFallback"] = false;
      route.DataTokens["RouteName"] = name;
      return route;
    }
    
    /// <summary>
    /// Maps the redirect to standard application route.
    /// </summary>
    /// <param name="routes">The routes.</param>
    /// <param name="namespaces">The namespaces.</param>
    /// <returns>The registered route.</returns>
    public static Route MapRedirectToHomeApplicationRoute(this RouteCollection routes, params string[] namespaces)
    {
      string clientKey = WebApplication.ExportSubFolderName;
      string defaultRouteName = "default_home";
      // RouteValueDictionary keys ignore case, so Controller, Action and Extension fill
      // {controller}, {action} and {extension}.
      routes.MapApplicationRoute(defaultRouteName, "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}.{extension}", new { Master = "Master", data = clientKey, Controller = "Home", Action = "Index", Extension = "html" }, namespaces);

      var routeName = string.Format("{0}_empty", defaultRouteName);
      // Registered after the full route and matches only two segments. It hands the redirect
      // handler the same defaults without an extension, plus the full route's name.
      var route = new Route(
        "{storagecollection}/{tenant}",
        new RouteValueDictionary(new { }),
        new Evvitor.Web.Interfaces.Routing.LocalizationRedirectRouteHandler(new { Master = "Master", data = clientKey, Controller = "Home", Action = "Index" }, defaultRouteName))
      {
        DataTokens = new RouteValueDictionary(new { UseNamespaceFallback = false, RouteName = routeName, Namespaces = namespaces })
      };

      routes.Add(routeName, route);
      // Only the redirect route is returned.
      return route;
    }

    /// <summary>
    /// Renders the section.
    /// </summary>
    /// <param name="webPage">The web page.</param>
    /// <param name="name">The name.</param>
    /// <param name="defaultContents">The default contents.</param>
    /// <returns>Renders the section.</returns>
    public static WebResult RenderSection(this WebPageBase webPage, string name, Func<object, WebResult> defaultContents)
    {
      // The null is the item argument of the Razor template delegate.
      return webPage.IsSectionDefined(name) ?
        webPage.RenderSection(name) :
        defaultContents(null);
    }

    /// <summary>
    /// Urls the specified URL format.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="urlFormat">The URL format.</param>
    /// <param name="referrer">The referrer.</param>
    /// <returns>A url from a specified URL format.</returns>
    public static string Url(this ControllerContext context, object urlFormat, object referrer = null)
    {
      // Null gives null, and a blank string is returned unchanged. A non-string is read as route
      // values, and any other string as a pattern.
      if (urlFormat == null)
      {
        return null;
      }

      // Built on the global route table.
      var helper = new System.Web.Mvc.UrlHelper(context.RequestContext, System.Web.Routing.RouteTable.Routes);

      string stringUrlFormat = urlFormat as string;
      if (stringUrlFormat == null)
      {
        return FormatObjectToUrl(context, urlFormat, referrer, helper);
      }
      else if (string.IsNullOrWhiteSpace(stringUrlFormat))
      {
        return stringUrlFormat;
      }

      return FormatStringToUrl(context, helper, stringUrlFormat);
    }

    private static string FormatObjectToUrl(ControllerContext context, object urlFormat, object referrer, System.Web.Mvc.UrlHelper helper)
    {
      // Without a referrer, the current route values are the base. With one, the base starts empty
      // and the referrer fills it.
      var refValues = referrer == null ?
        new RouteValueDictionary(context.RouteData.Values) :
        new RouteValueDictionary();

      // These keys are never carried over from the current route.
      foreach (var exclusion in _routeValueExclusions)
      {
        if (refValues.ContainsKey(exclusion))
        {
          refValues.Remove(exclusion);
        }
      }

      bool changedRoute = false;
      string routeName = null;
      if (referrer != null)
      {
        // The referrer is merged first so that urlFormat values override it.
        MergeObjectToRouteValues(referrer, refValues, ref changedRoute, ref routeName);
      }

      MergeObjectToRouteValues(urlFormat, refValues, ref changedRoute, ref routeName);

      if (string.IsNullOrWhiteSpace(routeName) && referrer != null)
      {
        var routeNameDescriptor = ComponentModelTypeDescriptor.GetProperties(referrer).AsEnumerable().FirstOrDefault(p => p.Name == "routeName");
        if (routeNameDescriptor != null)
        {
          routeName = string.Format("{0}", routeNameDescriptor.GetValue(referrer));
        }
      }

      // If nothing was added or changed, the current absolute URL is returned. With a referrer
      // every property is new, so a URL is always generated.
      if (changedRoute)
      {
        // A null routeName makes RouteUrl use the first route matching the values.
        return helper.RouteUrl(routeName, refValues);
      }

      return context.RequestContext.HttpContext.Request.Url.AbsoluteUri;
    }

    private static readonly string[] _routeValueExclusions = new[]
                                                               {
                                                                 "area",
                                                                 "routeName"
                                                               };

    private static string FormatStringToUrl(ControllerContext context, System.Web.Mvc.UrlHelper helper, string stringUrlFormat)
    {
      //This is the part to adress a full route change
      System.Text.RegularExpressions.Regex fullJsonRegex = new Evvitor.Base.RegularExpressions.FullJsonRegex();
      // On a match, the text is read as a JSON object whose keys replace or add current route
      // values. Otherwise each placeholder is replaced on its own.
      var fullJsonMatch = fullJsonRegex.Match(stringUrlFormat);
      if (fullJsonMatch.Success)
      {
        // JSON that is not an object throws here.
        var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(fullJsonMatch.Value);
        var routeValues = new RouteValueDictionary(context.RouteData.Values);
        foreach (var querykeyValue in values)
        {
          if (routeValues.ContainsKey(querykeyValue.Key))
          {
            routeValues[querykeyValue.Key] = querykeyValue.Value;
          }
          else
          {
            routeValues.Add(querykeyValue.Key, querykeyValue.Value);
          }
        }

        // Uses the current route's RouteName token, which the mapping helpers above set. Without
        // it, RouteUrl picks the first matching route.
        return helper.RouteUrl((string)context.RouteData.DataTokens["RouteName"], routeValues);
      }
      else // and this part replaces single placeholders
      {
        System.Text.RegularExpressions.Regex singleRouteReplaceRegex = new Evvitor.Base.RegularExpressions.StringToUrlFormatRegex();
        string formattedUrlFormat = singleRouteReplaceRegex.Replace(stringUrlFormat, m =>
        {
          if (m.Success && m.Groups["KEY"].Success)
          {
            // If the url format we are about to add points to a server create a path to that server
            string key = m.Groups["KEY"].Value;

            if (key.StartsWith("server."))
            {
              var server = WebApplication.Current.StorageContext.GetServer(key.Substring("server.".Length));
              var serverPath = server?.Url?.TrimEnd('/');
              if (string.IsNullOrWhiteSpace(serverPath))
              {
                return string.Empty;
              }

              // Append company and storage
              serverPath = serverPath + "/" + server.CompanyId + "/" + WebApplication.Current.StorageContext.Key;
              return serverPath;
            }
            else
            {
              // Other keys look in route values first, then in the query string. If both miss, the
              // placeholder is removed.
              object currentValue = helper.RequestContext.RouteData.Values[m.Groups["KEY"].Value];
              if (currentValue == null && context.HttpContext != null && context.HttpContext.Request != null)
              {
                currentValue = context.HttpContext.Request.QueryString[m.Groups["KEY"].Value];
              }

              if (currentValue != null)
              {
                return currentValue.ToString();
              }
            }

            return string.Empty;
          }
          else
          {
            return string.Empty;
          }
        });

        // Content resolves app-relative "~/" paths against the application root.
        return helper.Content(formattedUrlFormat);
      }
    }

    private static void MergeObjectToRouteValues(object source, RouteValueDictionary values, ref bool changed, ref string routeName)
    {
      // Reads public properties, so anonymous objects work as input.
      foreach (PropertyDescriptor property in ComponentModelTypeDescriptor.GetProperties(source))
      {
        // area is never taken from the source object.
        if (property.Name == "area")
        {
          continue;
        }
        else if (property.Name == "routeName")
        {
          // The routeName is captured, not added as a route value. A later object's routeName
          // overwrites an earlier one.
          routeName = string.Format("{0}", property.GetValue(source));
        }
        else if (values.ContainsKey(property.Name))
        {
          var addValue = property.GetValue(source);
          // A null value leaves the existing one, and an equal value does not count as a change.
          if (addValue != null && !addValue.Equals(values[property.Name]))
          {
            changed = true;
            values[property.Name] = addValue;
          }
        }
        else
        {
          // New keys always count as a change, even when their value is null.
          changed = true;
          values.Add(property.Name, property.GetValue(source));
        }
      }
    }
  }
}
