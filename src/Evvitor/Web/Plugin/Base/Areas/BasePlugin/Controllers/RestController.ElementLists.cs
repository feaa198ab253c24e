/*
 * Builds the JSON payloads for this REST controller's element and content endpoints, along with
 * error responses and a context description object. The element handlers get their proxies from
 * one of three sources: input JSON, a single id, or a filtered page of released proxies. Each
 * proxy is then wrapped in a ProxyBaseJsonAdapter whose sections follow the requested resources.
 * ContentV2 loads a parent proxy and lists its content children under a token whose filters are
 * widened by the parent's type hierarchy. Failed deserialization and model-state errors both end
 * in a 400 response whose body carries the errors.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Web.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	public partial class RestController : Controller
	{
		/// <summary>
		/// Returns the content children of the proxy named by parameters.Id, as a Count plus an
		/// Items list of content-property adapters.
		/// </summary>
		private JsonNetResult ContentV2(Evvitor.Web.Interfaces.RestParameters parameters)
		{
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);

            // These are the type names of the parent's primary entity type and its ancestors, and
            // they become extra filters on the token used for the child lookup.
            IEnumerable<String> types = proxy.PrimaryEntityType.InheritanceHierarchy;

            // The extended token is used only to fetch the children; each adapter below still
            // receives the caller's original parameters.Token.
            var token = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, types);

            var childs = token.FacetView.DataSource.GetContentProxies(token, proxy);
            
            var result = new JsonNetResult
            {
                Data = new
                {
                    Count = childs.Count(),
                    Items = childs.Select(child =>
                        {
                            // A child with no FacetType of its own falls back to the parent's, so
                            // relation expansion always has a facet to work from; the factory
                            // lambda builds the content-specific property set for each proxy.
                            return new ProxyBaseJsonAdapter<ProxyBaseContentProperties>(parameters.Token, child, new ProxyBaseJsonAdapter.Settings
                            {
                                IncludeAttributes = true,
                                IncludeRelated = true,
                                ExpandRelated = parameters.ExpandRelated,
                                Select = parameters.Select,
                                ExpansionFacetType = child.FacetType ?? proxy.FacetType,
                            }, (p) => new ProxyBaseContentProperties(p));
                        })
                }
            };
            return result;
        }

        /// <summary>
        /// This overload lets callers pass the message first and any number of errors inline, and
        /// it forwards them to the enumerable overload.
        /// </summary>
        private JsonNetResult CreateErrorResult(string errorMessage, params OperationError[] errors)
        {
            return this.CreateErrorResult(errors.AsEnumerable(), errorMessage);
        }

        /// <summary>
        /// Wraps the errors in an Error-typed OperationDataResult; if no message is given, the
        /// generic default text is used.
        /// </summary>
        private JsonNetResult CreateErrorResult(IEnumerable<OperationError> errors, string errorMessage = "Some errors occurred.")
        {
            var result = new JsonNetResult();
            result.Data = new OperationDataResult<IEnumerable<OperationError>>(errors, OperationResultType.Error, errorMessage);

            // Response is null when the controller runs without an HTTP context, and in that case
            // the result is returned without a status code.
            if (this.Response != null)
            {
                this.Response.StatusCode = 400; // BadRequest HTTP status code 
                // This keeps IIS from replacing the JSON error body with its own custom error page
                // for the 400 status.
                this.Response.TrySkipIisCustomErrors = true;
            }
            return result;
        }

        /// <summary>
        /// Resolves proxies from input JSON, a page of released proxies, or a single id, in that
        /// order of precedence, and serializes them with sections chosen by parameters.Resources.
        /// </summary>
        private JsonNetResult ElementsV1(Evvitor.Web.Interfaces.RestParameters parameters)
        {
            IEnumerable<ProxyBase> proxies = null;
            if (!string.IsNullOrWhiteSpace(parameters.InputJson))
            {
                // Deserialization uses a token extended with the lowercased role name, so a role
                // of Editor adds the filter "editor".
                var operationResult = ProxyBaseSerializationUtility.ProxiesFromJson(
                    ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, new[] { ($"{parameters.Token.Role}").ToLower() }),
                    parameters.InputJson,
                    out proxies);

                if (operationResult.Type != OperationResultType.Success)
                {
                    // Unlike CreateErrorResult, this path writes to Response without a null check.
                    this.Response.StatusCode = 400; // BadRequest HTTP status code 
                    this.Response.TrySkipIisCustomErrors = true;
                    return GetResult(operationResult);
                }

                // When Resources is null, attributes, related, children and content are included
                // while rootPath and displayNames are not. When Resources is given, only the names
                // it lists are included, matched without regard to case, so ["Attributes"] yields
                // attributes alone.
                var result = new JsonNetResult
                {
                    Data = new
                    {
                        Count = proxies.Count(),
                        Items = proxies.Select(proxy => new ProxyBaseJsonAdapter(parameters.Token, proxy, new ProxyBaseJsonAdapter.Settings
                        {
                            IncludeAttributes = parameters.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                            IncludeRelated = parameters.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                            IncludeChildren = parameters.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                            IncludeContent = parameters.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                            IncludeRootPath = parameters.Resources?.Contains("rootPath", StringComparer.CurrentCultureIgnoreCase) ?? false,
                            IncludeDisplayNames = parameters.Resources?.Contains("displayNames", StringComparer.CurrentCultureIgnoreCase) ?? false,
                            ExpandRelated = parameters.ExpandRelated,
                            Select = parameters.Select,
                        }))
                    }
                };
                return result;
            }
            // Without an id, a filtered page is loaded, restricted to released versions.
            if (string.IsNullOrWhiteSpace(parameters.Id))
            {
                // ToList fixes the page in memory, so Count and the later serialization of Items
                // both read the same list rather than querying twice.
                proxies = parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null, parameters.Paging, null, parameters.Filter, LastVersionStrategy.Released).ToList();
            }
            else
            {
                // YieldThis turns the single proxy into a one-item sequence, so the response has
                // the same Count/Items shape with Count equal to 1.
                proxies = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id).YieldThis();
            }

            return new JsonNetResult
            {
                Data = new
                {
                    Count = proxies.Count(),
                    Items = proxies.Select(proxy => new ProxyBaseJsonAdapter(parameters.Token, proxy, new ProxyBaseJsonAdapter.Settings
                    {
                        IncludeAttributes = parameters.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeRelated = parameters.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeChildren = parameters.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeContent = parameters.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeRootPath = parameters.Resources?.Contains("rootPath", StringComparer.CurrentCultureIgnoreCase) ?? false,
                        IncludeDisplayNames = parameters.Resources?.Contains("displayNames", StringComparer.CurrentCultureIgnoreCase) ?? false,
                        ExpandRelated = parameters.ExpandRelated,
                        Select = parameters.Select,
                    }))
                }
            };
        }

        /// <summary>
        /// Same three sources and resource rules as ElementsV1, but every branch falls through to a
        /// single shared serialization step.
        /// </summary>
        private JsonNetResult ElementsV2(Evvitor.Web.Interfaces.RestParameters parameters)
        {
            IEnumerable<ProxyBase> proxies = null;
            if (!string.IsNullOrWhiteSpace(parameters.InputJson))
            {
                var operationResult = ProxyBaseSerializationUtility.ProxiesFromJson(
                    ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, new[] { ($"{parameters.Token.Role}").ToLower() }),
                    parameters.InputJson,
                    out proxies);

                if (operationResult.Type != OperationResultType.Success)
                {
                    this.Response.StatusCode = 400; // BadRequest HTTP status code 
                    this.Response.TrySkipIisCustomErrors = true;
                    return GetResult(operationResult);
                }
            }
            else if (string.IsNullOrWhiteSpace(parameters.Id))
            {
                // This sequence is not materialized, so Count() and the serialization of Items
                // each enumerate what GetProxies returned.
                proxies = parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null, parameters.Paging, null, parameters.Filter, LastVersionStrategy.Released);
            }
            else
            {
                proxies = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id).YieldThis();
            }

            return new JsonNetResult
            {
                Data = new
                {
                    Count = proxies.Count(),
                    Items = proxies.Select(proxy => new ProxyBaseJsonAdapter(parameters.Token, proxy, new ProxyBaseJsonAdapter.Settings
                    {
                        IncludeAttributes = parameters.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeRelated = parameters.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeChildren = parameters.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeContent = parameters.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                        IncludeRootPath = parameters.Resources?.Contains("rootPath", StringComparer.CurrentCultureIgnoreCase) ?? false,
                        IncludeDisplayNames = parameters.Resources?.Contains("displayNames", StringComparer.CurrentCultureIgnoreCase) ?? false,
                        ExpandRelated = parameters.ExpandRelated,
                        Select = parameters.Select,
                    }))
                }
            };
        }

        /// <summary>
        /// Describes a context for clients: its identity, endpoints, cultures, validity, region and
        /// versions.
        /// </summary>
        private object GetInfo(IContext context)
        {
            // Cultures are sent as numeric LCIDs. The storage connection string is never sent;
            // only the value ToShortGuidStringFromMD5Hash derives from it is.
            return new
            {
                ContextType = context.GetContextTypeName(),
                Tenant = context.GetContextTenant(),
                Title = context.GetContextTitle(),
                Description = context.GetContextDescription(),
                BaseTenant = context.BaseContext.GetContextTenant(), // Legacy
                EvvitorWebApiBaseUrl = context.EvvitorWebApiBaseUrl,
                EvvitorWebAppUrl = context.EvvitorWebAppUrl,
                TemplateName = context.TemplateName,
                DataCultures = context.DataCultures.Select(c => c.LCID),
                DefaultDataCulture = context.DefaultDataCulture.LCID,
                MandatoryCultures = context.MandatoryCultures.Select(c => c.LCID),
                OptionalCultures = context.OptionalCultures.Select(c => c.LCID),
                IsValid = context.IsValid,
                Region = context.Region,
                TimeZone = context.TimeZone,
                ConnectionStringKey = context.StorageConnectionString.ToShortGuidStringFromMD5Hash(),
                Version = context.GetVersion(),
                SchemaVersion = context.Storage.SchemaVersion
            };
        }

        /// <summary>
        /// Returns true and an error result when ModelState holds any error; otherwise it returns
        /// false and leaves result null, so callers must check the return value before using
        /// result.
        /// </summary>
        private bool IsError(out JsonNetResult result)
        {
            result = null;
            // This flattens the errors of every model-state entry into one sequence.
            var errors = this.ModelState.SelectMany(m => m.Value.Errors);

            if (!errors.IsNotEmpty())
            {
                return false;
            }

            // Each ModelError's message becomes one OperationError, and the response gets status
            // 400 through CreateErrorResult.
            result = this.CreateErrorResult(errors.Select(e => new OperationError { Error = e.ErrorMessage }), "Some errors occurred.");
            return true;
        }
	}
}
