/*
 * Serves a facet's translation view, its tree list views and JSON lists of a selection's variants
 * and versions. Translate puts culture data in ViewBag for its partial view. TreeList and
 * TreeListTemplate pass the token straight to their views. Variants and Versions share one path:
 * check that the data source returns a proxy for the selection, fetch the items, add an "AT_NAME"
 * attribute to each, and serialize the result.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web.Mvc;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Base.Canvas;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	public partial class FacetController : Controller
	{
		/// <summary>
		/// Cached on the server for a day for each set of parameters, with a separate copy for each
		/// value of the "LoggedUserNameAndRole" custom key, so users don't share the per-user
		/// culture lists built below.
		/// </summary>
		[OutputCache(Duration = 86400, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole", Location = System.Web.UI.OutputCacheLocation.Server)]
		public ActionResult Translate(ContextToken token)
		{
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;
			ViewBag.TranslationServiceActivated = Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<Evvitor.Base.Framework.Services.ITranslationService>() != null;
			ViewBag.Context = token.Context;
			var userPrimaryCulture = token.User.GetPrimaryCulture(token.Context);
			ViewBag.UserPrimaryCulture = userPrimaryCulture;
			ViewBag.PrimaryCulture = userPrimaryCulture;
			var defaultCulture = token.Context.DefaultDataCulture;
			// Except also drops duplicates. Example: primary fr, default en, secondaries [fr, de]
			// gives [en, de].
			if (!userPrimaryCulture.Equals(defaultCulture))
			{
				ViewBag.SecondaryCultures = defaultCulture.YieldThis().Concat(token.User.GetSecondaryCultures(token.Context)).Except(userPrimaryCulture.YieldThis());
			}
			else
			{
				ViewBag.SecondaryCultures = token.User.GetSecondaryCultures(token.Context);
			}
			return PartialView(token.Facet);
		}
		/// <summary>
		/// Unlike Translate, there is no per-user cache key, and the copy may also be held by the
		/// client.
		/// </summary>
		[OutputCache(Duration = 86400, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
		public ActionResult TreeList(ContextToken token)
		{
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;
			return PartialView(token);
		}
		[OutputCache(Duration = 86400, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
		public ActionResult TreeListTemplate(ContextToken token)
		{
			return PartialView(token);
		}
		[HttpPost]
		[ValidateInput(true)]
		[OutputCache(CacheProfile = "NoCache")]
		[CompressionAttribute]
		public ActionResult Variants(FacetViewSelection selection)
		{
			var mr = new OperationResult();
			var ds = selection.FacetView.DataSource;
			// A null proxy ends the request with a NoChanges result and no items.
			if (ds.GetProxy(selection) == null)
			{
				return WebTypeDescriptorHelpers.SerializeToJson(mr.SetType(OperationResultType.NoChanges), Role.Viewer);
			}
			// Runs before GetVariants. Versions doesn't call it.
			GetClientItemProperties(selection, null);
			var variants = ds.GetVariants(selection);
			// Select is lazy, so EnsureAttribute and GetValues run while the result is serialized.
			return WebTypeDescriptorHelpers.SerializeToJson(mr.SetType(OperationResultType.OneWay), variants.Select(v => EnsureAttribute(v, "AT_NAME", ds.GetValues(selection.Token, v))), selection.Token);
		}
		[HttpPost]
		[ValidateInput(true)]
		[OutputCache(CacheProfile = "NoCache")]
		[CompressionAttribute]
		public ActionResult Versions(FacetViewSelection selection)
		{
			var mr = new OperationResult();
			var ds = selection.FacetView.DataSource;
			if (ds.GetProxy(selection) == null)
			{
				return WebTypeDescriptorHelpers.SerializeToJson(mr.SetType(OperationResultType.NoChanges), Role.Viewer);
			}
			var versions = ds.GetVersions(selection);
			// As in Variants, each version gets "AT_NAME" from the data source's values for it.
			return WebTypeDescriptorHelpers.SerializeToJson(mr.SetType(OperationResultType.OneWay), versions.Select(v => EnsureAttribute(v, "AT_NAME", ds.GetValues(selection.Token, v))), selection.Token);
		}

	}
}
