/*
 * Service contract for custom authorization. AuthorizeCore returns a nullable decision together
 * with the resolved principal, and OnCacheAuthorization returns a nullable cache-validation
 * status.
 */
using System.Web;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.WebUtilities.Security;
namespace Evvitor.Web.Interfaces {
    public interface IAuthorizeService : IService {
        bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal);
        HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext);
    }
}
