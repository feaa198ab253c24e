/*
 * Serves a facet's partial views for a context token and three JSON endpoints: removing selected
 * objects, setting a property value and looking up a selectable value. The view actions copy the
 * facet type name and facet view key into the ViewBag before rendering, and Related reuses Table.
 * The data-changing actions go through the selection's facet view data source: they fetch a proxy,
 * check and apply the change, and wrap the outcome in an OperationResult serialized as JSON.
 * Several view actions are cached on the server for a day, some also varied by the
 * "LoggedUserNameAndRole" key.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Mvc.Filters;
using System.Web.UI;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.Base.Resources;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	public partial class FacetController : Controller
	{
		/// <summary>
		/// Fills the page view's temp data dictionary used by the viewdefinitions
		/// in order to supply the facet and facetview name
		/// </summary>
		/// <param name="token">The context part used to find the facet being added</param>
		/// <returns>An action result encompassing the partial view</returns>
		public ActionResult PropertyGrid(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;

			// With no view name given, the view named after this action renders, with the facet
			// view as its model.
			return PartialView(token.FacetView);
		}

		/// <summary>
		/// 86400 seconds is one day, and VaryByParam "*" keeps a separate copy per parameter
		/// combination; unlike the diagram and tree list actions, this cache is not varied by user
		/// and role.
		/// </summary>
		[OutputCache(Duration = 86400, VaryByParam = "*", Location = OutputCacheLocation.Server)]
		public ActionResult Related(ContextToken token)
		{
			// Table names its view explicitly as "Table", so calling it from here renders the
			// table view rather than a view named after this action.
			return Table(token);
		}

		[OutputCache(Duration = 86400, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole", Location = OutputCacheLocation.Server)]
		public ActionResult ReleaseCycleDiagram(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;
			ViewBag.HideToolbar = token.FacetView.HideToolbar;

			// Renders the shared "Diagram" view with the facet as its model, not the facet view.
			return PartialView("Diagram", token.Facet);
		}

		/// <summary>
		/// Removes a range of pre-selected objects
		/// </summary>
		/// <param name="selection">The selection including a set of selected keys</param>
		/// <returns>A JSON object indicating whether or not the action was successful</returns>
		[HttpPost]
		[OutputCache(CacheProfile = "NoCache")]
		public ActionResult Remove(FacetViewSelection selection)
		{
			// One result object is reused by every return path below.
			var operationResult = new OperationResult();

			// Without a facet view or data source nothing can be removed, so an Error result
			// without a message is returned.
			if (selection.FacetView == null)
				return OperationResultUtility.SetType(operationResult, OperationResultType.Error).SerializeToJson();

			if (selection.FacetView.DataSource == null)
				return OperationResultUtility.SetType(operationResult, OperationResultType.Error).SerializeToJson();

			var failedToRemove = new List<ProxyBase>();

			if (selection.SelectionKeys.IsEmpty())
			{
				// An empty key set removes the selection as a whole in one call, and Remove runs
				// only if CanRemove passes.
				if (selection.FacetView.DataSource.CanRemove(selection) && selection.FacetView.DataSource.Remove(selection))
					return OperationResultUtility.SetType(operationResult, OperationResultType.Success).SerializeToJson();

				return OperationResultUtility.SetType(operationResult, OperationResultType.Error).AppendLine(OpResult_ActionCouldNotBePerformed).SerializeToJson();
			}

			foreach (var selectionKey in selection.SelectionKeys.CheckNull())
			{
				var proxyToRemove = selection.FacetView.DataSource.GetProxy(selection.Token, selectionKey);

				// Each key gets its own single-key selection that copies the token, context,
				// variant, version and route data.
				var selectionToRemove = new FacetViewSelection(selection.Token, selection.ContextKey, selectionKey, selection.VariantKey, selection.VersionKey, null, selection.RouteData);

				// Keys whose proxy is not found are skipped and do not count as failures. A
				// failure does not stop the loop: with keys A, B and C where only B cannot be
				// removed, A and C are still removed and the response is Error.
				if (proxyToRemove != null && (!selection.FacetView.DataSource.CanRemove(selectionToRemove) || !selection.FacetView.DataSource.Remove(selectionToRemove)))
					failedToRemove.Add(proxyToRemove);
			}

			if (failedToRemove.IsEmpty())
				return OperationResultUtility.SetType(operationResult, OperationResultType.Success).SerializeToJson();

			return OperationResultUtility.SetType(operationResult, OperationResultType.Error).AppendLine(OpResult_ActionCouldNotBePerformed).SerializeToJson();
		}

		public ActionResult Report(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;

			return PartialView(token.Facet);
		}

		[OutputCache(Duration = 86400, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole", Location = OutputCacheLocation.Server)]
		public ActionResult SelectionTreeList(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;

			return PartialView("TreeList", token);
		}

		[OutputCache(Duration = 86400, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole", Location = OutputCacheLocation.Server)]
		[HttpGet]
		[CheckCurrentContext]
		[Compression]
		public ActionResult SelectionValue(String id, String render, String data, IContext validatedContext)
		{
			var operationResult = new OperationResult();
			var role = data.ParseRole();

			try
			{
				IAttributeType attributeType;
				ISelectableValue selectableValue;

				// The id names an attribute type of the validated context's method, and render
				// names one of its selectable values; both lookups must succeed, otherwise Error
				// is returned.
				if (validatedContext.Method.AttributeTypes.TryGetValue(id, out attributeType) && attributeType.AllSelectableValues.TryGetValue(render, out selectableValue))
					return OperationResultUtility.SetType(operationResult, OperationResultType.Success).SerializeToJson(selectableValue, role);

				return OperationResultUtility.SetType(operationResult, OperationResultType.Error).SerializeToJson();
			}
			catch (Exception e)
			{
				e.LogException();

				// The exception is logged and its message is returned in the error result.
				return OperationResultUtility.SetType(operationResult, OperationResultType.Error).AppendFormat(e.Message).SerializeToJson();
			}
		}

		/// <summary>
		/// Sets a value given a pre-selected object
		/// </summary>
		/// <param name="attributeTypeName">The value name to update</param>
		/// <param name="newAttributeValue">The new value</param>
		/// <param name="selection">The selection identifying the object to update</param>
		/// <returns>A JSON object indicating whether or not the action was successful</returns>
		[HttpPost]
		[OutputCache(CacheProfile = "NoCache")]
		public ActionResult SetValue(String attributeTypeName, String newAttributeValue, FacetViewSelection selection)
		{
			var operationResult = new OperationResult();
			var dataSource = selection.FacetView.DataSource;

			var proxy = dataSource.GetProxy(selection);
			// The property is resolved with a token extended by the proxy's filters, so the lookup
			// is made in the context of the object being updated.
			var property = dataSource.GetProperty(ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy), attributeTypeName);

			// A read-only property is left unchanged, yet the response below still reports Success
			// with the save message.
			if (!property.IsReadOnly)
				property.Setter.Invoke(proxy, selection.Token, newAttributeValue);

			// The response carries the proxy's values after the update, wrapped as a one-element
			// sequence and serialized with the selection's token.
			return OperationResultUtility.SetType(operationResult, OperationResultType.Success).SetMessage(OpResult_SaveSucceeded).SerializeToJson(dataSource.GetValues(selection.Token, proxy).YieldThis(), selection.Token);
		}
		
		[OutputCache(Duration = 86400, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole")]
		public ActionResult TabbedCombinedView(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;
			// The token's role reaches the view through ViewBag.Data.
			ViewBag.Data = token.Role;

			var currentFacetView = token.FacetView as TabbedCombinedFacetView;

			// Only a TabbedCombinedFacetView can be rendered here; any other facet view type gets
			// a 404.
			if (currentFacetView == null)
				return HttpNotFound();

			return PartialView(currentFacetView);
		}
		
		[OutputCache(Duration = 86400, VaryByParam = "*", Location = OutputCacheLocation.Server)]
		public ActionResult Table(ContextToken token)
		{
			// For backwards compatability
			ViewBag.FacetName = token.Facet.Type.Name;
			ViewBag.ViewDefinitionName = token.FacetView.Key;

			return PartialView("Table", token.FacetView);
		}
	}
}
