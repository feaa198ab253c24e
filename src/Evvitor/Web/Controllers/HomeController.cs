/*
 * Serves the web application's MVC pages. Index redirects to the first overview page when the
 * storage context has an "OverviewPages" facet with a "SingleColumnTree" view, and otherwise
 * renders its own view. StartPreview and StopPreview set or clear the "Preview" session entry and
 * then send the browser back to Index. Zones returns the navigation zones of the validated context
 * as JSON, serialized for the role parsed from the request data.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Models;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Controllers
{
	/// <summary>
	/// Requests take only a read lock on session state, so requests from the same session are not
	/// serialized behind one another.
	/// </summary>
	[SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
	public class HomeController : Controller
	{
		public ActionResult Error()
		{
			return View();
		}

		public ActionResult Index()
		{
			// All three lookups must succeed; a missing storage context, facet or view makes Index
			// fall through to its own view.
			if (WebApplication.Current.StorageContext is IStorageContext context
				&& context.Rules.Facets.TryGetValue("OverviewPages", out var facet)
				&& facet.Type.FacetViews.TryGetValue("SingleColumnTree", out var facetView))
			{
				// The client-disconnect token is used when a Response exists; otherwise the
				// default token, which never cancels, is passed.
				var contextToken = ContextToken.CreateContextToken(facet, context, WebApplication.ContextService.CurrentRole, ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity, facetView, Response?.ClientDisconnectedToken ?? default);
				// The proxy under this fixed key serves as the parent whose children are listed on
				// the next line.
				var indexProxy = facetView.DataSource.GetProxy(contextToken, "CAD365AF-4235-4A21-8336-BDE4BB09A244");
				var firstOverviewPageProxy = facetView.DataSource.GetProxies(contextToken, indexProxy).FirstOrDefault();
				// With no child the key is empty, so the URL ends in "goto/overviewpage/".
				var targetKey = firstOverviewPageProxy is null ? "" : firstOverviewPageProxy.OriginKey;
				// Trailing slashes of the web app URL are trimmed so no double slash appears
				// before the view mode; the third segment is the UI culture's LCID, for example
				// 1033 for en-US.
				var redirectUrl = string.Format("{0}/{1}/{2}/BasePlugin/Facet/Index/OverviewPages.html#goto/overviewpage/{3}", context.EvvitorWebAppUrl.TrimEnd('/'), context.EvvitorWebViewMode, System.Globalization.CultureInfo.CurrentUICulture.LCID, targetKey);
				return Redirect(redirectUrl);

			}

			return View();
		}

		public ActionResult MainContent()
		{
			var state = new StorageState();
			return View(state);
		}

		public ActionResult SplashScreen()
		{
			return View();
		}

		public RedirectToRouteResult StartPreview()
		{
            Session["Preview"] = true;

            return RedirectToAction("Index");
		}

		public RedirectToRouteResult StopPreview()
		{
			// Stores null under the same key rather than removing the entry.
			Session["Preview"] = null;

			return RedirectToAction("Index");
		}

		public ActionResult TestStorageState()
		{
			var state = new StorageState();
			return View(state);
		}

		public ActionResult ViewWithLayout()
		{
			return View();
		}

		[HttpGet]
		[OutputCache(CacheProfile = "NoCache")]
		[CheckCurrentContext]
		[Compression]
		public ActionResult Zones(string data, IContext validatedContext)
		{
			var role = ApplicationUtility.ParseRole(data);

			// Zones keep their navigation order only as input; they are re-sorted by Container
			// before being wrapped in a Success result and serialized for the parsed role.
			return OperationResultUtility.SetType(new OperationResult(), OperationResultType.Success).SerializeToJson(validatedContext.Navigation.OrderedItems.OfType<Zone>().OrderBy(z => z.Container), role);
		}
	}
}
