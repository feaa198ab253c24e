/*
 * Serves document-template trees. The root is found by walking parent links. Children come from a
 * storage query over element types derived from the facet type's ordered relations, mapped through
 * the release behaviour to their last versions. Lookups drop templates that have no valid-for
 * element type.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using Evvitor.Base.Framework.Method;
    public class DocumentTemplateDataSource : ElementsDataSource
    {
        private const string DOC_TEMPLATE_TYPE = "OTX_DOC_TEMPLATE";

        public DocumentTemplateDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // The token is validated before any parent walk.
            ValidateToken(token);

            var rootProxy = proxy;
            // Climbs parent links until GetParentProxy returns null, and keeps the last non-null
            // proxy. Example: passing a section under chapter under document yields the document.
            // Paging is ignored.
            for (ProxyBase parentProxy = proxy; parentProxy != null; parentProxy = GetParentProxy(token, parentProxy))
                rootProxy = parentProxy;

            return rootProxy.YieldThis();
        }

        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
            // Sorting and filter are dropped; only the parent walk decides the root.
            return GetRootProxies(token, proxy, paging);
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            if (base.CanRemoveInternal(token, proxy) == false)
            {
                return false;
            }

            // The root of the proxy's path can never be removed, and a null base answer does not
            // block removal of other nodes.
            return GetPathRootProxy(token, proxy) != proxy;
        }

        protected override IEnumerable<IEntity> GetChildEntities(ContextToken token, ProxyBase proxy, Paging paging, ViewFilter filter = null)
        {
            var rb = token.Context.Behaviours.ReleaseBehaviour;

            var parent = proxy.PrimaryEntity;

            var elementTypes = new List<string>();
            var entities = Enumerable.Empty<IEntity>();

            var relations = FacetView.FacetType.OrderedHierarchicalElementRelationTypes;

            foreach (var relation in relations)
            {
                // A relation applies when its parent type equals the proxy's entity type, or when
                // the release-cycle container of its parent type does. Its child type is then
                // queried, replaced by that type's release container type when one exists.
                if (rb.GetReleaseCycleElementType(relation.ParentPrimaryType)?.ElementContainerType == proxy.PrimaryEntity.Type || relation.ParentPrimaryType == proxy.PrimaryEntity.Type)
                {
                    var releaseType = rb.GetReleaseCycleElementType(relation.ChildPrimaryType);
                    if (releaseType?.ElementContainerType != null)
                        elementTypes.Add(releaseType.ElementContainerType);
                    else
                        elementTypes.Add(relation.ChildPrimaryType);

                }
            }

            // With no applicable relation, an empty sequence still goes through Filter.
            if (elementTypes.IsNotEmpty())
            {
                // The query is limited to the collected types, the filter, the data culture, the
                // token's permissions to show elements, and children of parent in the named
                // hierarchy.
                var args = token.Context.Storage.UseFindArgs();
                args.WithTypeStrings(elementTypes);
                args.Filter(filter).WithCulture(ExternalServices.GetDataCulture()).WithContextToken(token).WithPermissionType(PermissionType.ShowElement);
                args.WithHierarchy(new Hierarchy { Parent = parent, Name = GetHierarchyName(token) });

                var foundEntities = args.Execute();

                // Each found entity becomes its last version for the token's role. A container
                // with no last version maps to null, and any other entity falls back to itself.
                // The projection is lazy and runs when Filter enumerates it.
                entities = foundEntities.Select(e =>
                {
                    var last = rb.GetLastVersionEntity(e, token, LastVersionStrategy.DetectFromRole);
                    if (last == null && rb.IsContainer(e)) return null;
                    return last ?? e;
                });
            }
            return Filter(entities, token, paging: paging);
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // Any proxy the base lookup cannot find is returned as null straight away.
            var foundProxy = base.GetProxyInternal(token, id);
            if( foundProxy == null)
            {
                return null;
            }
            // A document template missing ATX_VALID_FOR_ELEMENT_TYPE is treated as not found;
            // every other proxy passes through unchanged.
            if(foundProxy.PrimaryEntity.Type == DOC_TEMPLATE_TYPE)
            {
                if(foundProxy.GetAttributeValue("ATX_VALID_FOR_ELEMENT_TYPE") == null)
                {
                    return null;
                }
                else
                {
                    return foundProxy;
                }
            }

            return foundProxy;
        }
    }
}
