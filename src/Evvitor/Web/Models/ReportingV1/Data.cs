/*
 * Serves as the base for reporting API elements that fill up to three optional JSON sections from
 * an entity: attributes, content children and related elements. Each section wraps the entity in a
 * proxy and, for attributes and related elements, narrows the token to the entity's facet and
 * preferred report view. It then asks that view's data source for properties or content proxies.
 * Children are emitted either as references or as expanded elements, and expanded children receive
 * options with both expansion flags switched off. Each Add method replaces its whole section, and
 * derived classes decide which ones to call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Attribute = Evvitor.Web.Models.ReportingV1.Attribute;

namespace Evvitor.Web.Models.ReportingV1
{
    public abstract class Data : Identifiable
    {
        private readonly Options _options;
        /// <summary>
        /// Report views tried in this order; the first one the facet type defines is used.
        /// </summary>
        private readonly string[] FACET_VIEW_ORDER =
        {
            "ReportAllData",
            "ReportData"
        };

        protected Data(Options options)
        {
            // A null options argument falls back to a fresh default Options instance.
            _options = options ?? new Options(null);
        }

        /// <summary>
        /// DefaultValueHandling.Ignore omits a section that is still null, so sections that were
        /// never filled do not appear in the JSON.
        /// </summary>
        [JsonProperty(Order = 21, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, Attribute> Attributes { get; set; }

        [JsonProperty(Order = 23, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Identifiable> Content { get; set; }

        [JsonProperty(Order = 22, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, List<Identifiable>> Related { get; set; }

        protected void AddAttributes(IEntity entity, ContextToken token, Options options)
        {

            var expandedToken = GetExpandedToken(token, ProxyBase.Get(token.Context, entity));

            // Keeps only properties backed by configuration attributes, sorted by key, and drops
            // attributes whose constructor produced no values. Keys compare case-insensitively, so
            // two keys that differ only in case make ToDictionary throw. HTML image handling comes
            // from the options argument, not from the stored options.
            Attributes = expandedToken.FacetView.DataSource.GetApiProperties(expandedToken)
                .Where(p => p.Value.GroupItem is Base.Framework.FrameworkServices.Configuration.Attribute)
                .OrderBy(p => p.Key)
                .Select(p => new { Key = p.Key, Value = new Attribute(expandedToken, entity, (p.Value.GroupItem).Key, options) })
                .Where(a => a.Value.ValuesByLcid.Any(v => v.Value != null))
                .ToDictionary(a => a.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

        }

        protected void AddContent(IEntity entity, ContextToken token)
        {
            var proxy = ProxyBase.Get(token.Context, entity);

            // Copies the stored options with both expansion flags off for the children built
            // below.
            var childOptions = new Options(_options)
            {
                ExpandContentElements = false,
                ExpandRelatedElements = false
            };

            this.Content = token.FacetView.DataSource.GetContentProxies(token, proxy)
                .Select(p =>
                {
                    Identifiable identifiable;
                    // ShouldBeExpanded always computes the child's facet token. A child is
                    // expanded only when the flag is set and its facet equals the current token's
                    // facet; otherwise a reference is emitted, ordered by its defining shape's
                    // ZIndex when there is one.
                    if (!ShouldBeExpanded(_options.ExpandContentElements, p, token, out ContextToken ct))
                    {
                        identifiable = new ElementRef(p.PrimaryEntity, token) { Ordering = p.DefiningShape?.ZIndex };
                    }
                    else
                    {
                        identifiable = new Element(p.PrimaryEntity, ct, childOptions) { Ordering = p.DefiningShape?.ZIndex };
                    }

                    return identifiable;
                }).ToList();
        }

        protected void AddRelated(IEntity entity, ContextToken token)
        {
            var proxy = ProxyBase.Get(token.Context, entity);

            var expandedToken = GetExpandedToken(token, proxy);

            var childOptions = new Options(_options)
            {
                ExpandContentElements = false,
                ExpandRelatedElements = false
            };

            // Related groups are the properties backed by RelatedContextBase, resolved against the
            // caller's token and the proxy; groups that resolve to no elements are dropped.
            Related = expandedToken.FacetView.DataSource.GetApiProperties(expandedToken)
                .Where(p => p.Value.GroupItem is RelatedContextBase)
                .OrderBy(p => p.Key)
                .Select(p => new { p.Key, Value = ((RelatedContextBase)p.Value.GroupItem).Get(token, proxy).Select(r => (Identifiable)(!this._options.ExpandRelatedElements ? new ElementRef(r.PrimaryEntity, token) : (Identifiable)new Element(r.PrimaryEntity, token, childOptions))) })
                .Where(r => r.Value.IsNotEmpty())
                .ToDictionary(r => r.Key, r => r.Value.ToList(), StringComparer.OrdinalIgnoreCase);

        }

        /// <summary>
        /// With LastVersionsOnly off every version qualifies; otherwise a version qualifies when
        /// either of the two boolean attributes is true.
        /// </summary>
        protected bool IsVersionOfInterest(IEntity versionEntity)
        {
            if (!this._options.LastVersionsOnly)
            {
                return true;
            }

            return versionEntity.GetAttributeValue<bool>("ATX_IS_LAST_IN_PROCESS_OR_RELEASED") ||
                   versionEntity.GetAttributeValue<bool>("ATX_IS_RELEASED_OR_LAST_IN_PROCESS");
        }

        private ContextToken GetExpandedToken(ContextToken token, ProxyBase proxy)
        {
            Facet facet;
            // Without a facet rule for the proxy's facet type, the caller's token is returned
            // unchanged.
            if (!proxy.Context.Rules.Facets.TryGetValue(proxy.FacetType.Name, out facet))
                return token;

            // If neither preferred view exists, facetView stays null and the facet token is
            // created with a null view.
            FacetView facetView = null;
            for (int i = 0; i < FACET_VIEW_ORDER.Length; i++)
            {
                if (facet.Type.FacetViews.TryGetValue(FACET_VIEW_ORDER[i], out facetView))
                    break;
            }

            return ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateFacetContextToken(token, facet, facetView), proxy);
        }


        private bool ShouldBeExpanded(bool expanded, ProxyBase proxy, ContextToken token, out ContextToken expandedToken)
        {
            expandedToken = GetExpandedToken(token, proxy);

            if (!expanded)
                return false;

            // Expansion also requires the child to share the current token's facet, compared with
            // Equals.
            return token.Facet.Equals(expandedToken.Facet);
        }
    }
}
