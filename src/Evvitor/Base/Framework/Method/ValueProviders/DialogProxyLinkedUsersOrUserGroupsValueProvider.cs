/*
 * Extends the linked-entity dialog proxy check with a fallback for users and user groups. When the
 * inherited check fails after it has resolved the base entity and facet view, the override retries
 * with the UserGroups property for a user or the Users property for a user group.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class DialogProxyLinkedUsersOrUserGroupsValueProvider : DialogProxyLinkedEntityValueProvider
    {
        protected override bool CheckProxy(IContext context, IEntity entity, string type, out ItemProxy item, out ContextToken contextToken, out IEntity baseEntity, out FacetView facetView, out ProxyBase baseProxy, out FacetViewProperty baseProperty)
        {
            bool result = base.CheckProxy(context, entity, type, out item, out contextToken, out baseEntity, out facetView, out baseProxy, out baseProperty);

            // special attributes that are named depending on the base entity when linked 
            if (!result && baseEntity != null && facetView != null)
            {
                switch (baseEntity)
                {
                    case IUser u:
                        baseProperty = facetView.DataSource.GetProperty(contextToken, "UserGroups");
                        break;
                    case IUserGroup ug:
                        baseProperty = facetView.DataSource.GetProperty(contextToken, "Users");
                        break;
                    default:
                        baseProperty = null;
                        break;
                }
            }

            // This uses the same acceptance rule as the base: success needs a property grouped
            // under a RelatedContextBase, so an entity of any other type fails.
            return baseProperty?.GroupItem is RelatedContextBase;
        }
    }
}
