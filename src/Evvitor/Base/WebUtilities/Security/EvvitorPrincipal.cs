/*
 * Represents a signed-in user as a principal that keeps only the user's origin key plus the name,
 * type and password hash captured at sign-in, and reloads the user from the current context's
 * storage whenever it is needed. Identity, UserName, IsInRole and IsValid all read the User
 * property, so each one does a fresh storage lookup and yields null or false when the context
 * storage is missing or invalid. IsValid compares the reloaded user against the captured values,
 * so a rename, type change, password change or deactivation ends the session. The parameterless
 * constructor leaves Id and every captured value null.
 */
using System;
using System.Linq.Expressions;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System.Security.Principal;
using System.Runtime.Serialization;

namespace Evvitor.Base.WebUtilities.Security
{
    [DataContract]
    public class EvvitorPrincipal : IEvvitorPrincipal, IPrincipal
    {
        /// <summary>
        /// Set once in the constructor and never changed; IsValid compares the reloaded user
        /// against these.
        /// </summary>
        private readonly string _originalPasswordHash;
        private readonly string _originalUserName;
        private readonly string _originalUserType;

        public EvvitorPrincipal()
        {
        }
        /// <summary>
        /// authProvider is optional: when it or its AuthenticationService is null, the
        /// null-conditional chains leave both provider properties null instead of throwing.
        /// </summary>
        public EvvitorPrincipal(IContext context, IUser user, AuthProviderData authProvider = null)
            : this()
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            this.Id = user.OriginKey;
            this._originalPasswordHash = user.Password;
            this._originalUserName = user.Name;
            this._originalUserType = user.Type;
            this.AuthProviderConfigId = authProvider?.AuthenticationService?.GetId(context, authProvider?.ConfigItem);
            this.AuthProviderServiceName = authProvider?.AuthenticationService?.ConfigurationItemType;
        }

        public string AccessToken { get; set; }

        public string AuthProviderConfigId { get; }

        public string AuthProviderServiceName { get; }

        /// <summary>
        /// Gets the origin key of the user represented by this principal.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Builds a new GenericIdentity from the reloaded user's name on every read, or returns
        /// null when the user cannot be loaded.
        /// </summary>
        public IIdentity Identity
        {
            get
            {
                var user = User;
                if (user == null)
                {
                    return null;
                }
                else
                {
                    return new GenericIdentity(user.Name);
                }
            }
        }

        /// <summary>
        /// A session is valid only while the reloaded user still matches what was captured at
        /// sign-in; any failed check ends it. A missing user or a deactivated user is never
        /// valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var user = User;
                if (user == null)
                {
                    return false;
                }
                else if (UserUtility.IsInRole(user, Role.Deactivated))
                {
                    return false;
                }
                else if (!StringComparer.OrdinalIgnoreCase.Equals(_originalUserName, user.Name))
                {
                    // Reached only when the names differ beyond letter case: "Ann" to "ann"
                    // passes, while "Ann" to "Anna" ends the session.
                    return false;
                }
                else if (_originalUserType != user.Type)
                {
                    return false;
                }
                else if (user.Type == "UTX_WebUser" &&
                         !StringComparer.Ordinal.Equals(_originalPasswordHash, UserUtility.GetHashedPassword(user)))
                {
                    // Reached only for UTX_WebUser users whose freshly computed hash differs
                    // ordinally from the captured one; other user types skip the password
                    // comparison.
                    return false;
                }
                else
                {
                    // The SAML check runs only after every earlier check passes, and because
                    // EndsWith is tested first, only users whose type ends in _SAML_USER reach the
                    // lookup that reads the current HTTP request's session.
                    var storage = ServiceLocator.Current.GetService<IContextService>()?.Current;
                    // if the person logged in with SAML, but then attempted to use session login at the time of 
                    // saving they will be not allowed.
                    if (user.Type.EndsWith("_SAML_USER", StringComparison.InvariantCulture) &&
                        ContextUtility.GetEvvitorAuthenticationMode(storage, AuthenticationHelper.GetAuthProvider(HttpContext.Current.Session, storage, false)) != "SAML")
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public IUser User
        {
            get
            {
                // Nothing is cached: each read resolves the context service and loads the user
                // again, so one IsValid call performs a single lookup.
                var storage = ServiceLocator.Current.GetService<IContextService>()?.Current;
                if (storage == null || !storage.IsValid)
                {
                    return null;
                }

                // The storage's system user (signed in for a connection's token) is kept in no
                // storage: the storage gives it.
                return
                    StorageUtility.LoadByOriginKey<IUser>((IStorage)storage.Storage, this.Id)
                    ?? (this.Id == ApplicationLayerStorage.SYSTEM_USER_ORIGINKEY ? storage.Storage.GetSystemUser() : null);
            }
        }

        public string UserName => this.User?.Name;

        /// <summary>
        /// The role name is parsed case-insensitively against the Role enum, so "deactivated"
        /// matches Role.Deactivated; a name that does not parse returns false instead of throwing.
        /// </summary>
        public bool IsInRole(string role)
        {
            if (!Enum.TryParse(role, true, out Role roleEnum))
            {
                return false;
            }

            var user = User;
            if (user == null)
            {
                return false;
            }
            return UserUtility.IsInRole(user, roleEnum);
        }
    }
}
