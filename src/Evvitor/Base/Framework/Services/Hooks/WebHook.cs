/*
 * Handles hook configurations of type OTX_WEB_HOOK. Run first checks that the configuration
 * applies to the proxy's element type and facet. It then optionally serializes the proxy through a
 * configured facet view and passes the payload, with the configuration's request attribute names,
 * to CreateEventHttpRequest. Create and Delete manage such configuration items in the ServiceHooks
 * facet. The serialization token acts as the user chosen by GetUserForWebHook, which may
 * substitute the user behind an impersonation token.
 */
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Hooks
{
    public class WebHook : IServiceHook
    {
        private const string TYPE = "OTX_WEB_HOOK";

        /// <summary>
        /// ServiceHookUtility pairs this service with hook metadata whose type equals this value;
        /// being virtual, a subclass can bind to another configuration type.
        /// </summary>
        public virtual string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Returns null when the context has no ServiceHooks facet. Otherwise it inserts a WebHook
        /// element with the given id under the proxy loaded by the fixed key below, enabled, using
        /// POST and the given event type.
        /// </summary>
        public static IItem Create(IContext context, string id, string url, Dictionary<string, string> headers, string eventType = "AVTX_EVENT_MANUAL")
        {
            if (!context.Rules.Facets.TryGetValue("ServiceHooks", out var facet))
            {
                return null;
            }

            var contextToken = ContextToken.CreateContextToken(facet, context, Role.Editor);

            var dataprovider = contextToken.FacetView.DataSource;

            var entity = dataprovider.GetProxy(contextToken, "2EFB7B53-D8C8-448C-80F6-3D0E3DB51CFA");

            var proxy = dataprovider.Insert(contextToken, entity, "WebHook", id);
            proxy.SetAttributeValue("ATX_REQUEST_URL", url);
            proxy.SetAttributeValue("ATX_HOOK_ENABLED", true);
            proxy.SetAttributeValue("ATX_HOOK_EVENT_TYPE", CultureInfo.InvariantCulture, eventType);
            proxy.SetAttributeValue("ATX_REQUEST_HTTP_METHOD", "Post");

            // The header dictionary is flattened into a single string by BuildConnectionString and
            // stored on the hook.
            proxy.SetAttributeValue("ATX_REQUEST_HTTP_HEADERS", CommonUtility.BuildConnectionString(headers));

            return proxy.PrimaryEntity as IItem;
        }

        public static void Delete(IItem webHookItem)
        {
            webHookItem.DeleteWithConnections();
        }

        /// <summary>
        /// Returns true without sending anything when the configuration names an element type that
        /// differs, ignoring case, from the proxy's. Returns false when no facet is named and the
        /// proxy's facet is not a business facet, or when the named facet does not exist.
        /// </summary>
        public bool Run(IContext context, ProxyBase proxy, IEntity configurationEntity)
        {
            var elementType = configurationEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE", System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(elementType) && !StringComparer.OrdinalIgnoreCase.Equals(elementType, proxy.ElementType.Name))
            {
                return true;
            }

            var facetName = configurationEntity.GetAttributeValue<string>("ATX_VALID_FOR_FACET", System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(facetName))
            {
                if (proxy.FacetType.Kind != FacetTypeKind.Business)
                {
                    return false;
                }

                facetName = proxy.FacetType.Name;
            }



            if (!context.Rules.Facets.TryGetValue(facetName, out var facet))
            {
                return false;
            }

            // The payload stays null unless a request facet view is configured and exists on the
            // facet; in that case CreateEventHttpRequest is called with a null payload.
            string serializedData = null;
            var facetView = configurationEntity.GetAttributeValue<string>("ATX_REQUEST_FACETVIEW", System.Globalization.CultureInfo.InvariantCulture);
            var user = GetUserForWebHook(context, configurationEntity);
            if (!string.IsNullOrWhiteSpace(facetView) && facet.Type.FacetViews.TryGetValue(facetView, out var view))
            {
                var token = ContextToken.CreateContextToken(facet, context, Role.Editor, user, view);
                token = ContextToken.CreateContextTokenWithExtendedFilters(token, new[] { "WebHook" });
                serializedData = ServiceHookUtility.SerializeToJson(token, proxy, configurationEntity, out var dataVersion);
            }

            // A configuration without an event type is treated as a manual event.
            var eventType = configurationEntity.GetAttributeValue<string>("ATX_HOOK_EVENT_TYPE", CultureInfo.InvariantCulture) ?? "AVTX_EVENT_MANUAL";
            
            return proxy.CreateEventHttpRequest(eventType, configurationEntity, serializedData, "ATX_REQUEST_URL", "ATX_REQUEST_HTTP_METHOD", "ATX_REQUEST_HTTP_HEADERS", "ATX_REQUEST_BASIC_AUTH_USERNAME", "ATX_REQUEST_BASIC_AUTH_PASSWORD");
        }

        /// <summary>
        /// Keeps the current storage user unless the configuration names an impersonation token by
        /// origin key. The token's user is used only if it loads, is not deactivated and has an
        /// AT_VALID_UNTIL of today or later. Otherwise the current user is returned, with a warning
        /// logged for a deactivated or expired token but not for one that cannot be found.
        /// </summary>
        private IUser GetUserForWebHook(IContext context, IEntity configurationEntity)
        {
            var currentUser = context.Storage.CurrentUserEntity;

            var authTokenOriginKey = configurationEntity.GetAttributeValue<string>("ATX_IMPERSONATE_AUTH_TOKEN_FOR_WEB_HOOK", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(authTokenOriginKey))
            {
                return currentUser;
            }

            // Only the first origin key parsed from the attribute is used.
            var first = RelatedEntitiesContext.GetOriginKeys(authTokenOriginKey).First();
            var user = context.Storage.LoadByOriginKey<IUser>(first);
            if (user == null)
            {
                // Token not found, continue with current user.
                return currentUser;
            }

            if (user.IsInRole(Role.Deactivated))
            {
                Log.Warning("Authentication token " + user.Name + " is deactivated. Web hook will be executed under current user.");
                return currentUser;
            }

            var validUntil = user.GetAttributeValue<DateTime>("AT_VALID_UNTIL", CultureInfo.InvariantCulture);
            // The comparison is against today's date at midnight, so a token valid until today is
            // still accepted.
            if (DateTime.Compare(validUntil, DateTime.Today) < 0)
            {
                Log.Warning("Authentication token " + user.Name + " is expired. Web hook will be executed under current user.");
                return currentUser;
            }

            // If the token expires within one week, log a warning.
            var expires = (validUntil - DateTime.Today).Days;
            if (expires <= 7)
            {
                Log.Warning($"Authentication token {user.Name} will expire in {expires} days. Update the token validity or change the token.");
            }

            return user;
        }
    }
}
