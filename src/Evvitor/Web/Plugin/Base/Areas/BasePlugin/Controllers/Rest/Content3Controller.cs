/*
 * Serves a proxy's content over REST. Get loads the proxy named by the request Id, widens the
 * context token with filters for the proxy's inheritance hierarchy, and returns the contained
 * proxies as JSON with a count. Post parses the request's input JSON into content models for that
 * proxy and returns each model's origin key and index.
 */
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Web.Interfaces;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

using Evvitor.Base.Framework.BusinessObjects;
using System.Collections.Generic;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework;
using System.Web.Mvc;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers.Rest
{
    public class Content3Controller : Controller
    {
        public JsonNetResult Get(RestParameters parameters)
        {
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
            var proxyHierarchy = proxy.PrimaryEntityType.InheritanceHierarchy;
            // The children are fetched with the extended token, not the original one, so the
            // filters built from the parent's inheritance hierarchy apply to the content lookup.
            var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, proxyHierarchy);

            var children = extendedToken.FacetView.DataSource.GetContentProxies(extendedToken, proxy);

            return new JsonNetResult
            {
                Data = new
                {
                    count = children.Count(),
                    children = children.Select(child =>
                    {
                        // Each child is wrapped with attributes and related items included.
                        // Related-item expansion and field selection come from the request, and a
                        // child with no facet type is expanded using the parent proxy's facet
                        // type.
                        return new ProxyBaseJsonAdapter<ProxyBaseContentProperties>(parameters.Token, child,
                        new ProxyBaseJsonAdapter.Settings
                        {
                            IncludeAttributes = true,
                            IncludeRelated = true,

                            ExpandRelated = parameters.ExpandRelated,
                            Select = parameters.Select,
                            ExpansionFacetType = child.FacetType ?? proxy.FacetType
                        },
                                p => new ProxyBaseContentProperties(p));
                    })
                }
            };
        }

        public JsonNetResult Post(RestParameters parameters)
        {
            var proxy = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
            IEnumerable<ContentModel> content;
            // FromJson fills content through its out parameter. The response has one entry per
            // parsed model, pairing the element's origin key with its shape index.
            ContentModel.FromJson(parameters.Token, parameters.InputJson, proxy, out content);

            return new JsonNetResult
            {
                Data = new
                {
                    content = content.Select(x =>
                    {
                        return new { OriginKey = x.Element.OriginKey, Index = x.ShapeInfo.Index };
                    })
                }
            };
        }
    }
}
