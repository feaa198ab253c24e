/*
 * Serves diagram renderings and entity version lists for the REST controller. Rendering tries a
 * stored fixed graphic first, then a stored SVG for the layout, then live rendering through
 * LayoutingHelper, and returns either binary file content or SVG passed through the
 * DiagramController. On failure it sets a 404 or 500 status and returns a JSON OperationResult.
 * Both version endpoints resolve a root entity, build a token whose filters are extended from it,
 * ask the release behaviour for version entities, and wrap each one as a JSON adapter with a
 * count. The nested types describe collection and patch payloads, and FlattenAdapters walks an
 * adapter tree.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	using Evvitor.Base.Canvas;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using LayoutConfiguration = Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using ProxyBaseSerialization = Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Utilities;
	using Evvitor.Base.RegularExpressions;
	using Evvitor.Base.Rendering;
	using Evvitor.Web.Interfaces;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Dynamic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Web;
	using System.Web.Mvc;
	using Newtonsoft.Json; 
	using System.Web.Http;
	using Evvitor.Base.Framework.Canvas;
	using Evvitor.Base.WebUtilities;
	using System.Drawing.Imaging;
	public partial class RestController : Controller
	{
		/// <summary>
		/// Every path assigns result. True means result holds the image; false means result holds
		/// an error JSON and the response status is already set.
		/// </summary>
		private bool TryGetRenderingResult(RestParameters parameters, string extension, IDiagram diagram, LayoutConfiguration.Layout layout, DiagramController dc, out ActionResult result)
		{
			try
			{
				var canvas = CanvasFactory.CreateCanvas(extension);

				// The flag is true for every role except Access and Unknown, and it is passed on
				// to each image call below.
				bool isPublicRequest = !CommonUtility.In<Role>(parameters.Token.Role, Role.Access, Role.Unknown);
				// A "Fixed" layout, in any casing, never falls back to a stored SVG or to live
				// rendering, so a missing graphic ends with a 404 and a warning.
				if (layout.Key.Equals("Fixed", StringComparison.OrdinalIgnoreCase))
				{
					// The graphic name is read from a file-related attribute for the current UI
					// culture.
					var graphicName = DiagramHelper.GetStringFromFileRelatedAttribute(diagram, "application/x-attribute.rendered-svg.related.Fixed", CultureInfo.CurrentUICulture);
					if (!dc.TryGetSVGImage(isPublicRequest, graphicName, canvas.ContentType, CultureInfo.CurrentUICulture, diagram, parameters.Token, out result))
					{
						this.Response.StatusCode = 404;
						this.Response.TrySkipIisCustomErrors = true;
						result = new JsonNetResult
						{
							Data = new OperationResult(OperationResultType.Warning, "Only the fixed graphic was requested but there is no such graphic.")
						};
						return false;
					}

					return true;
				}

				// Only the stored SVG text is used; the out value is discarded.
				var svg = DiagramController.GetStoredSVG(parameters.Context,
					isPublicRequest,
					diagram,
					layout.Key,
					CultureInfo.CurrentUICulture,
					out var _);

				// A null or empty stored SVG, or a failed TryGetSVGImage, falls through to live
				// rendering, which overwrites the result from the failed attempt.
				if (!string.IsNullOrEmpty(svg))
				{
					if (dc.TryGetSVGImage(isPublicRequest, svg, canvas.ContentType, CultureInfo.CurrentUICulture, diagram, parameters.Token, out result))
					{
						return true;
					}
				}

				using Stream outputStream = LayoutingHelper.RenderToStream(new LayoutingHelper.RenderParams
				{
					extension = extension,
					diagram = diagram,
					culture = CultureInfo.CurrentUICulture,
					canvas = canvas,
					render = layout.Key,
					token = parameters.Token,
					usePrepare = false,
					saveImage = WebApplication.Current.SaveImage,
					properties = WebApplication.Current.Properties,
					eventLog = WebApplication.Current.EventLog
				},
					WebApplication.Current?.StorageContext?.Method,
					out var _);

				// A null stream means rendering produced no output, which is reported like a
				// thrown error: status 500 with the same message.
				if (outputStream is null)
				{
					Response.StatusCode = 500;
					Response.TrySkipIisCustomErrors = true;
					result = new JsonNetResult
					{
						Data = new OperationResult(OperationResultType.Error, "There was an error in rendering the diagram!")
					};
					return false;
				}

				// Binary canvas output is copied whole into a byte array and sent with the canvas
				// content type; other output is read as SVG text and handed to GetSVGImage.
				if (canvas.HasBinaryResult)
				{
					result = new FileContentResult(StreamUtility.ToByteArray(outputStream), canvas.ContentType);
					return true;
				}

				using var sr = new StreamReader(outputStream);
				{
					result = dc.GetSVGImage(isPublicRequest, sr.ReadToEnd(), canvas.ContentType, CultureInfo.CurrentUICulture, diagram, parameters.Token);
					return true;
				}
			}
			catch (AggregateException ag)
			{
				// The outer message is logged as a warning, and the flattened inner exceptions are
				// logged at verbose level, so nested failures are each recorded once.
				WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Warning, 0,
					"Error writing to response stream: {0}", ag.Message);
				WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Verbose, 0, "{0}", ag.StackTrace);

				foreach (var exception in ag.Flatten().InnerExceptions)
				{
					WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Verbose, 0,
						"Error writing to response stream: {0}", exception.Message);
					WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Verbose, 0, "{0}", exception.StackTrace);
				}

				Response.StatusCode = 500;
				Response.TrySkipIisCustomErrors = true;
				result = new JsonNetResult
				{
					Data = new OperationResult(OperationResultType.Error, "There was an error in rendering the diagram!")
				};
			}
			catch (Exception e)
			{
				WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Warning, 0,
					"Error writing to response stream: {0}", e.Message);
				WebApplication.Current.EventLog.LogEvent(GetType(), TraceEventType.Verbose, 0, "{0}", e.StackTrace);

				Response.StatusCode = 500;
				Response.TrySkipIisCustomErrors = true;
				result = new JsonNetResult
				{
					Data = new OperationResult(OperationResultType.Error, "There was an error in rendering the diagram!")
				};
			}

			// Reached only after one of the catch blocks has set the 500 status and the error
			// result.
			return false;
		}

		
		private JsonNetResult VersionsV1(RestParameters parameters)
		{
			var entity = parameters.Token.Context.Storage.LoadByOriginKey<IEntity>(parameters?.Id);
			// A missing entity or an empty type records a model error, which the IsError check
			// below turns into the returned result.
			if (string.IsNullOrWhiteSpace(entity?.Type))
			{
				ModelState.AddModelError("id", "The specified id was not found");
			}

			// IsError runs first, so TryFindEntityType and entity.Type are evaluated only when no
			// model error was recorded.
			if (IsError(out var errorResult) || !MethodHelper.TryFindEntityType(parameters.Token.Context.Method, entity.Type, out var entityType))
			{
				return errorResult;
			}

			// Using the whole inheritance hierarchy lets the extended token's filters cover the
			// entity's base types as well as its own type.
			var filterTypes = entityType.InheritanceHierarchy;

			var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, filterTypes);

			// Version entities that ProxyBase.Get cannot wrap are dropped by ExcludeNullValues, so
			// they appear neither in count nor in values.
			var versions = extendedToken.Context.Behaviours.ReleaseBehaviour
				.GetVersionEntities(entity, extendedToken.Role, extendedToken.User)
				.Select((versionEntity) => ProxyBase.Get(extendedToken.Context, versionEntity))
				.ExcludeNullValues();

			// Version 1 always includes attributes and related items; only expansion and selection
			// follow the request.
			var adaptedVersions = versions
				.Select((versionProxy) => new ProxyBaseSerialization.ProxyBaseJsonAdapter(
					parameters.Token,
					versionProxy,
					new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings
					{
						IncludeAttributes = true,
						IncludeRelated = true,
						ExpandRelated = parameters.ExpandRelated,
						Select = parameters.Select,
						ExpansionFacetType = parameters.Token.Facet.Type
					}));

			// Count enumerates the version query, and values enumerates it again when the result
			// is serialized.
			return new JsonNetResult
			{
				Data = new
				{
					count = versions.Count(),
					values = adaptedVersions
				}
			};
		}

		/// <summary>
		/// Unlike VersionsV1, this resolves the root through the facet view's data source and
		/// derives the extended filters from the proxy itself.
		/// </summary>
		private JsonNetResult VersionsV2(RestParameters parameters)
		{
			var rootProxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
			if (rootProxy == null)
			{
				ModelState.AddModelError("proxy", "no proxy available");
			}

			if (IsError(out var errorResult))
			{
				return errorResult;
			}

			var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, rootProxy);
			var versions = extendedToken.Context.Behaviours.ReleaseBehaviour
				.GetVersionEntities(rootProxy.PrimaryEntity, extendedToken.Role, extendedToken.User)
				.Select((versionEntity) => ProxyBase.Get(extendedToken.Context, versionEntity)).ExcludeNullValues();

			// With no Resources, attributes and related items are included and content is not. A
			// given list includes each part only when it is named, ignoring case; for example,
			// ["content"] yields content without attributes or related items.
			var adaptedVersions = versions.Select((versionProxy) => new ProxyBaseSerialization.ProxyBaseJsonAdapter(
						parameters.Token,
						versionProxy,
						new ProxyBaseSerialization.ProxyBaseJsonAdapter.Settings
						{
							IncludeAttributes = parameters.Resources is null || parameters.Resources.Contains("attributes", StringComparer.CurrentCultureIgnoreCase),
							IncludeRelated = parameters.Resources is null || parameters.Resources.Contains("related", StringComparer.CurrentCultureIgnoreCase),
							IncludeContent = parameters.Resources is not null && parameters.Resources.Contains("content", StringComparer.CurrentCultureIgnoreCase),
							ExpandRelated = parameters.ExpandRelated,
							Select = parameters.Select,
							ExpansionFacetType = parameters.Token.Facet.Type
						}
					)
				);

			return new JsonNetResult
			{
				Data = new
				{
					count = versions.Count(),
					values = adaptedVersions
				}
			};
		}



		/// <summary>
		/// Serializes as "count" and "values", the same shape the version endpoints build
		/// anonymously.
		/// </summary>
		public class RestCollection<T>
		{
			[JsonProperty("count")]
			public int Count { get; set; }

			[JsonProperty("values")]
			public IEnumerable<T> Values { get; set; }

		}

		public class UserGroupPatchModel
		{
			public string[] PermissionSets { get; set; }
		}

		public class UserPatchModel
		{
			public string[] PermissionSets { get; set; }
			public string[] UserGroups { get; set; }
		}

		/// <summary>
		/// Depth-first, parent before children: a root with child A (which has child A1) and child
		/// B yields root, A, A1, B.
		/// </summary>
		internal static IEnumerable<ProxyBaseSerialization.ProxyBaseJsonAdapter> FlattenAdapters(
			ProxyBaseSerialization.ProxyBaseJsonAdapter root)
		{
			yield return root;

			foreach (var child in root.Children.CheckNull())
			{
				foreach (var item in FlattenAdapters(child))
				{
					yield return item;
				}
			}
		}
	}
}
