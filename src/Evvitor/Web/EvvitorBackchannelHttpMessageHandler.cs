/*
 * Rewrites outgoing backchannel requests so that a placeholder authority in the URL becomes the
 * OIDC authority of the current auth provider. The provider is looked up from the session and then
 * from the request cookies. Both lookups get a resolver that turns an app URL into a storage
 * context. If neither lookup finds a provider, the request goes out unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web
{
    internal class EvvitorBackchannelHttpMessageHandler : HttpClientHandler
    {
        internal const string AUTHORITY_PLACEHOLDER = "https://authority-placeholder.example";

        private static IContext GetCurrentContextFromEvvitorAppUrl(string evvitorAppUrl)
        {
            evvitorAppUrl = evvitorAppUrl.TrimEnd('/');
            var parts = evvitorAppUrl.Split('/');
            // Fewer than two segments cannot give a database name and key pair, so no context is
            // resolved.
            if (parts is null || parts.Length < 2)
            {
                return null;
            }

            var databaseName = parts[parts.Length - 2];
            var key = parts[parts.Length - 1];
            var webApplication = WebApplication.GetWebApplication(databaseName, key);
            return webApplication?.StorageContext;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var authProvider = HttpContext.Current?.Session.GetAuthProvider((Func<string, IContext>)GetCurrentContextFromEvvitorAppUrl)
                            ?? HttpContext.Current?.Request.Cookies.GetAuthProvider((Func<string, IContext>)GetCurrentContextFromEvvitorAppUrl);
            if (authProvider is not null)
            {
                // This is plain text replacement on the original URI string, so only the exact
                // placeholder text is swapped.
                request.RequestUri = new Uri(request.RequestUri.OriginalString.Replace(AUTHORITY_PLACEHOLDER, authProvider.GetOidcAuthority()));
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
