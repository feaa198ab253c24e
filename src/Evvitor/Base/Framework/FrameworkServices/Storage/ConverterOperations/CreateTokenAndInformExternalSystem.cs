/*
 * Creates or reuses an auth-token entry in the Automation facet for one external system and sends
 * its data to that system as a "tokenCreated" event. The constructor loads the system and reads
 * the token origin key and role from the settings, and throws when the system cannot be loaded, so
 * Run can rely on _externalSystem being set. Run finds the token by origin key or inserts it under
 * the root element, then sets its validity, system id and role. It serializes the token and leaves
 * sending, and the operation's result, to WebRequestUtility. Run returns false early when the
 * facet is missing or the insert yields no user.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using System.Threading;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Creates the auth token (a UTX_AUTH_TOKEN user of the Automation facet) with which the
    /// configured external system calls this storage, and sends it to the system as a
    /// "tokenCreated" event. A token that already has the configured origin key is reused.
    /// </summary>
    internal class CreateTokenAndInformExternalSystem : CustomStorageOperationBase
    {
        private const string ROOT_ELEMENT_ORIGIN_KEY = "771799E7-04F5-4532-B5FC-81375E994BB0";
        private const string TOKEN_CREATED_EVENT_TYPE = "tokenCreated";
        private readonly string _authTokenOriginKey;
        private readonly IContext _context;
        private readonly IItem _externalSystem;
        private readonly Role _role;

        public CreateTokenAndInformExternalSystem(IContext context, OperationSetting settings)
        {
            _context = context;
            // The external system is looked up with the sys-admin context, like
            // DeactivateTokensForExternalSystem does.
            var sysAdminContext = ServiceLocator.Current.GetService<IContextService>().SysAdminContext;

            // A missing "ExternalSystemKey" setting passes null to LoadByOriginKey; a key that
            // loads nothing ends in the ArgumentException below.
            string externalSystemKey = settings.TryGetValue("ExternalSystemKey", out var s) ? s.Value : null;
            _externalSystem = sysAdminContext.Storage.LoadByOriginKey<IItem>(externalSystemKey);
            if (_externalSystem == null)
            {
                throw new ArgumentException($"The setting \"ExternalSystemKey\" has an invalid origin key. ({nameof(CreateTokenAndInformExternalSystem)})");
            }

            _authTokenOriginKey = settings.TryGetValue("AuthTokenOriginKey", out var key) ? key.Value : null;
            // The role is parsed case-insensitively, so "editor" gives Role.Editor, while a
            // missing or unparsable value such as "x" falls back to Role.Viewer. It applies only
            // to the token user; the context tokens in Run always use Role.Editor.
            _role = settings.TryGetValue("Role", out var role) && Enum.TryParse(role.Value, true, out Role parsedRole) ? parsedRole : Role.Viewer;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (!_context.Rules.Facets.TryGetValue("Automation", out var facet))
            {
                return false;
            }

            var token = ContextToken.CreateContextToken(facet, _context, Role.Editor, _context.Storage.GetSystemUser());
            // With a blank origin key no lookup is made, so each run inserts a new token.
            var tokenProxy = string.IsNullOrWhiteSpace(_authTokenOriginKey) ? null : token.FacetView.DataSource.GetProxy(token, _authTokenOriginKey);
            if (tokenProxy == null)
            {
                var root = token.FacetView.DataSource.GetProxy(token, ROOT_ELEMENT_ORIGIN_KEY);
                tokenProxy = token.FacetView.DataSource.Insert(token, root, "AuthToken", _externalSystem.GetDisplayName());
                // The cast to IUser when the role is set further down relies on this check for a
                // freshly inserted token.
                if (tokenProxy == null || !(tokenProxy.PrimaryEntity is IUser))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(_authTokenOriginKey))
                {
                    // Storing the configured key lets the next run find this token through the
                    // lookup above and reuse it instead of inserting another.
                    tokenProxy.PrimaryEntity.OriginKey = _authTokenOriginKey;
                }
            }

            // The token stays valid until the system is unlinked, which removes or deactivates it.
            tokenProxy.SetAttributeValue("AT_VALID_UNTIL", new DateTime(2999, 12, 31));
            // The invariant culture keeps the stored system id the same whatever culture the
            // caller uses.
            tokenProxy.PrimaryEntity.SetAttributeValue("application/x-automation-external-system-id", CultureInfo.InvariantCulture, _externalSystem.OriginKey);
            // A reused token also gets the configured role again, so a changed "Role" setting
            // takes effect on the next run.
            UserUtility.SetRole((IUser)tokenProxy.PrimaryEntity, _role);

            // The token's data (its AT_ID is the token value) goes to the system's event URL.
            var informationToken = facet.Type.FacetViews.TryGetValue("AuthTokenInformation", out var facetView)
                ? ContextToken.CreateContextToken(facet, _context, Role.Editor, _context.Storage.GetSystemUser(), facetView, CancellationToken.None)
                : token;
            // Without an "AuthTokenInformation" view on the facet type, the insert token and its
            // view decide which attributes are serialized.
            var json = ProxyBaseSerializationUtility.JsonFromProxy(informationToken, tokenProxy);
            // The ATX_REQUEST_* names are passed for the request's URL, HTTP method, headers and
            // basic-auth credentials; the call's result is the operation's result.
            return WebRequestUtility.CreateEventHttpRequest(tokenProxy, TOKEN_CREATED_EVENT_TYPE, _externalSystem, json, "ATX_REQUEST_URL", "ATX_REQUEST_HTTP_METHOD",
                "ATX_REQUEST_HTTP_HEADERS", "ATX_REQUEST_BASIC_AUTH_USERNAME", "ATX_REQUEST_BASIC_AUTH_PASSWORD");
        }
    }
}
