/*
 * Serves the tree of one hierarchical facet as nested nodes. GetByFacet resolves the facet from
 * the context's rule set and returns an error for a null, unknown or non-hierarchical facet before
 * calling GetBasicHierarchy. GetBasicHierarchy loads the stored nodes of that hierarchy and turns
 * their own and parent storage keys into the keys the API returns, in a single storage call. It
 * keeps top-level nodes whose returned key is one of the view's root entity keys, then goes down
 * one level per pass and attaches each node's children.
 */
namespace Evvitor.Web.Controllers
{
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.ModelBinding;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Storage;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Web.Binders.Api;
    using Evvitor.Web.Models.HierarchyV1;
    using NSwag.Annotations;
    using OpenApiIgnoreAttribute = NSwag.Annotations.OpenApiIgnoreAttribute;
    using System.Collections.Generic;
    using System;

    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/hierarchy")]
    [JsonConfiguration]
    [OpenApiTag("Hierarchy Api (Version 1)", Description = "By using this API you can get sipmle hierarchy data of a single facet.", // nswag
        AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class HierarchyV1Controller : ApiController
    {
        #region Methods

        [HttpGet]
        [Route("{facet}")]
        [SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(IEnumerable<BasicHierarchyNode>), Description = "OK.")]
        [SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Unknown facet.")]
        [SwaggerResponse(System.Net.HttpStatusCode.BadRequest, null, Description = "No facet has been provided.")]
        [SwaggerResponse(System.Net.HttpStatusCode.BadRequest, null, Description = "The facet provided is not hierarchical.")]
        public async Task<IHttpActionResult> GetByFacet([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))]IContext context, string facet)
        {
            //// Preconditions
            if (facet == null)
            {
                // The null check runs first, so the rule-set lookup below is never given a null
                // name.
                return this.BadRequest("No facet has been provided.");
            }

            // Facets are looked up by API name, and an unknown name gives 404 rather than 400.
            if (!context.RuleSet.FacetTypesByApiName.TryGetValue(facet, out var type))
            {
                return this.NotFound();
            }

            if (!type.IsHierarchical)
            {
                return this.BadRequest("The facet provided is not hierarchical.");
            }

            //// Return
            return this.Ok(await this.GetBasicHierarchy(context, type));
        }

        /// <summary>
        /// Returns only the top-level nodes, and deeper levels hang off Children. The result is
        /// empty when the hierarchy has no nodes or the storage call fails.
        /// </summary>
        private async Task<IEnumerable<BasicHierarchyNode>> GetBasicHierarchy(IContext context, FacetType type)
        {
            // Get nodes
            var nodes = context.Storage.GetHierarchy().GetNodesByHierarchyName(type.Name);
            // With no nodes, the storage call is skipped.
            if (nodes.IsEmpty())
            {
                return Enumerable.Empty<BasicHierarchyNode>();
            }

            // Get entities
            var args = new GetOriginKeysArgs(nodes.SelectMany(x => StorageUtility.Yield(x.Key, x.ParentKey)));
            // The key set holds each node's parent key as well as its own. A failed execution
            // gives an empty result, not an error.
            if (!context.Storage.Execute(args))
            {
                return Enumerable.Empty<BasicHierarchyNode>();
            }

            // Get roots
            var rootNodes = type.HierarchicalView.Structure.Nodes.OfType<RootElementNode>().Select(x => x.EntityKey);

            // Construct lists
            var elements = nodes.GroupBy(x => x.ParentKey);
            // Groups child nodes by their parent's storage key; the group with a null parent key
            // holds the top-level nodes, which are handled separately.
            var children = elements.Where(x => x.Key != null).ToDictionary(x => x.Key, x => x.AsEnumerable());
            // Maps a storage key to the returned key and is read by indexing for every node placed
            // in the tree.
            var storageToApi = args.Result;

            // Construct result
            var actual = elements
                .SingleOrDefault(x => x.Key == null).Where(x => storageToApi[x.Key].In(rootNodes))
                .ToDictionary(x => x.Key, x => new BasicHierarchyNode { Key = storageToApi[x.Key] });

            // Breadth-first build that starts from the roots in actual. Each pass fills Children
            // for the current level and collects those children as the next level, stopping when a
            // level adds none. Example: root A has children B and C, and B has child D. Pass 1
            // sets A.Children to {B, C}, pass 2 sets B.Children to {D}, and pass 3 finds no
            // children, so next stays empty.
            Dictionary<IPrimaryKey, BasicHierarchyNode> next;
            for (var temp = actual; temp.IsNotEmpty(); temp = next)
            {
                next = new Dictionary<IPrimaryKey, BasicHierarchyNode>();
                foreach (var (key, api) in temp.ToList())
                {
                    var storageKey = key;
                    var apiModel = api;
                    var values = children.GetValue(storageKey);
                    // Leaf nodes keep Children unset.
                    if (values.IsEmpty())
                    {
                        continue;
                    }

                    // Each child node object is shared between its parent's Children and next, so
                    // children added to it in a later pass show up in the returned tree.
                    var childNodes = values.ToDictionary(x => x.Key, x => new BasicHierarchyNode() { Key = storageToApi[x.Key] });
                    apiModel.Children = childNodes.Values;
                    foreach (var (nodeKey, node) in childNodes)
                    {
                        // Indexer assignment means a key reached twice overwrites the earlier
                        // entry instead of throwing.
                        next[nodeKey] = node;
                    }
                }
            }

            // The tree is already complete here, and Task.FromResult only wraps it.
            return await Task.FromResult(actual.Values);
        }
        #endregion
    }
}
