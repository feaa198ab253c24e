/*
 * Keeps the authentication provider registry in step with grid edits. A row is registered with
 * AuthenticationHelper after the base insert, and deregistered before the base removal.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Services.Authentication;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class AuthProviderDataSource : GridDataSource
    {
        public AuthProviderDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            var returnValue =  base.Insert(token, proxy, type, title);

            // The mapped item of the proxy returned by the base insert is passed on. If the insert
            // yields null, the null-conditional hands null to the helper.
            AuthenticationHelper.AddAuthProvider(token.Context, returnValue?.GetMappedItem());

            return returnValue;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {

            // Deregistration runs before base.Remove. It therefore happens even when that removal
            // then returns false.
            AuthenticationHelper.RemoveAuthProvider(token.Context, proxy?.GetMappedItem());

            return base.Remove(token, proxy);
        }
    }
}
