/*
 * Extends the organization data source for units without a parent. With no parent proxy it lists
 * orphans; otherwise it lists the base children without structure nodes. Insert validates the
 * token, the type and the insert rights before calling InsertInternal, then sets a permission
 * redirect on the new proxy. Changing the parent is allowed for privileged users and refused
 * without edit rights; otherwise the release behaviour and the parent's read-only collection
 * context decide.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class OrganizationUnassignedDataSource : OrganizationDataSource
    {
        public OrganizationUnassignedDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // Every failed precondition returns null rather than throwing, so callers must check
            // the result for null.
            if (!TryValidateToken(token, true, false))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return null;
            }

            if (!CanInsert(token, proxy, type))
            {
                return null;
            }

            var newProxy = InsertInternal(token, proxy, type, title);
            if (newProxy != null)
            {
                // Only a proxy that was actually created gets the permission redirect.
                Evvitor.Base.Framework.FrameworkServices.Utilities.PermissionHelper.SetPermissionRedirectForNewProxy(newProxy);
            }

            return newProxy;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            return base.Remove(token, proxy);
        }

        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryValidateToken(token, true, false))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            // Privileged users skip the facet and release checks; a null User counts as not
            // privileged.
            if (token.User?.IsPrivileged ?? false)
            {
                return true;
            }

            if (!Facet.UserCanEdit)
            {
                return false;
            }

            var rcbb = token.Context.Behaviours.ReleaseBehaviour;
            // Without a release behaviour no container rules apply, so a user with edit rights may
            // always change the parent.
            if (rcbb == null)
            {
                return true;
            }

            // The proxy is replaced by its element container, when it has one, before the parent
            // and container checks below.
            proxy = InferElementContainerFromProxy(token, proxy) ?? proxy;

            var entity = GetParentEntity(token, proxy);
            if (entity != null)
            {
                // Only the All value of the parent's read-only collection context blocks the move;
                // any other value falls through to the container check.
                if (entity.GetAttributeValue<ReadOnlyCollectionContext>("application/x-attribute.readonly-collection-context") == ReadOnlyCollectionContext.All)
                {
                    return false;
                }
            }

            // Passes when the entity is itself an element container or belongs to none; an element
            // that sits inside a container is refused.
            return rcbb.IsElementContainer(proxy.PrimaryEntity) || !rcbb.HasElementContainer(proxy.PrimaryEntity);
        }

        /// <summary>
        /// Insertion is unrestricted at this level; Insert still applies its token and type checks
        /// first.
        /// </summary>
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            return true;
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // A null proxy means the top level, which for this source is the set of orphaned
            // units.
            if (proxy == null)
            {
                return GetOrphans(token);
            }

            // The incoming lastVersionStrategy is ignored and DetectFromRole is always passed to
            // the base.
            return base.GetProxiesInternal(token, proxy, paging, sorting, filter, LastVersionStrategy.DetectFromRole)
                .Where(p => !p.IsStructureNode);
        }
    }
}
