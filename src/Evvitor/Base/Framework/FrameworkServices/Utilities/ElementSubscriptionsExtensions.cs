/*
 * Gathers the data about an entity's subscriptions: the element type's display name per data
 * culture, the responsible user and the subscribed users, each wrapped as a proxy.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class ElementSubscriptionsExtensions
    {
        public class ElementSubscriptionsInformation
        {
            public ElementSubscriptionsInformation(IContext context, ElementType elementType, ProxyBase responsible,
                IEnumerable<ProxyBase> subscribers)
            {
                Context = context;
                // Keyed by culture LCID, so a repeated LCID keeps the name from the later culture.
                foreach (var culture in context.DataCultures)
                {
                    LocalizedElementType[culture.LCID] = elementType.GetLocalizedDisplayName(context.Storage, culture);
                }
                Responsible = responsible;
                Users = subscribers;
            }

            public Dictionary<int, string> LocalizedElementType { get; } = new();

            public IContext Context { get; }

            public ProxyBase Responsible { get; }

            public IEnumerable<ProxyBase> Users { get; }
        }

        /// <summary>
        /// Returns null for a null entity, or when no user is subscribed under the context's
        /// release behaviour.
        /// </summary>
        public static ElementSubscriptionsInformation GetElementSubscriptionsInformation(IEntity entity, IContext context)
        {
            if (entity is null)
            {
                return null;
            }

            // Users stays a deferred query. IsEmpty enumerates it once, and every later
            // enumeration of Users calls ProxyBase.Get again.
            var users = entity.GetUsersWithSubscriptions(context.Behaviours.ReleaseBehaviour, context)
                .Select(u => ProxyBase.Get(context, u));
            if (users.IsEmpty())
            {
                return null;
            }

            var responsible = entity.GetOriginKey("AT_PERS_RESP");
            // Responsible is null when the AT_PERS_RESP key loads no user.
            var responsibleUser = context.Storage.LoadByOriginKey<IUser>(responsible);
            return new ElementSubscriptionsInformation(context, ProxyBase.Get(context, entity).ElementType, responsibleUser is null ? null : ProxyBase.Get(context, responsibleUser), users);
        }
    }
}
