// Stands in for Microsoft.Owin.Security (not served, see Owin/IAppBuilder.cs): the authentication types that
// AuthConfig uses. The authentication manager keeps the sign-in grant of the request (with it the signed-in
// principal becomes the request's user) and the login challenge a sign-in action sets (ChallengeResult).
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode
    {
        Active = 0,
        Passive = 1
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }
    }

    public class AuthenticationProperties
    {
        public IDictionary<string, string> Dictionary { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// A plain flag in this stub; Microsoft.Owin instead keeps it as a ".persistent" entry in
        /// Dictionary.
        /// </summary>
        public bool IsPersistent { get; set; }

        public string RedirectUri
        {
            get => Dictionary.TryGetValue(".redirect", out var value) ? value : null;
            set => Dictionary[".redirect"] = value;
        }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes;
            Properties = properties;
        }

        public string[] AuthenticationTypes { get; }

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties;
        }

        public ClaimsPrincipal Principal { get; }

        public AuthenticationProperties Properties { get; }
    }

    public interface IAuthenticationManager
    {
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }

        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; }

        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
    }

    public class AuthenticationManager : IAuthenticationManager
    {
        private const string ChallengeKey = "security.AuthenticationResponseChallenge";
        private const string GrantKey = "security.AuthenticationResponseGrant";
        private readonly HttpContextBase _httpContext;

        public AuthenticationManager(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant
        {
            get => _httpContext.Items[GrantKey] as AuthenticationResponseGrant;
            set
            {
                _httpContext.Items[GrantKey] = value;
                // Microsoft.Owin only stores the grant for the sign-in middleware and leaves the
                // current request's user unchanged, while this stub swaps the user at once.
                if (value?.Principal != null)
                    _httpContext.User = value.Principal;
            }
        }

        public AuthenticationResponseChallenge AuthenticationResponseChallenge => _httpContext.Items[ChallengeKey] as AuthenticationResponseChallenge;

        /// <summary>
        /// Microsoft.Owin also sets the response status to 401 and merges a later challenge's types
        /// and properties into the earlier one; this stub leaves the status alone and replaces the
        /// earlier challenge.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
            => _httpContext.Items[ChallengeKey] = new AuthenticationResponseChallenge(authenticationTypes, properties ?? new AuthenticationProperties());
    }
}
