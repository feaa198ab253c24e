using System.Security.Principal;
using Evvitor.Base.Framework;

namespace Evvitor.Base.WebUtilities.Security
{
    /// <summary>
    /// The principal of a signed-in user of a storage, as the web application puts it on the
    /// request.
    /// </summary>
    public interface IEvvitorPrincipal : IPrincipal
    {
        /// <summary>
        /// Gets the access token of an external sign-in, sent on as bearer token to the services.
        /// </summary>
        string AccessToken { get; }

        /// <summary>
        /// Gets the id of the configuration item of the authentication provider used to sign in.
        /// </summary>
        string AuthProviderConfigId { get; }

        /// <summary>
        /// Gets the configuration item type of the authentication service used to sign in.
        /// </summary>
        string AuthProviderServiceName { get; }

        /// <summary>
        /// Gets the user, loaded from the current storage.
        /// </summary>
        IUser User { get; }

        /// <summary>
        /// Gets the name of the user.
        /// </summary>
        string UserName { get; }
    }
}
