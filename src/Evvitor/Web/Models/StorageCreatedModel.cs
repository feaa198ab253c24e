using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Models
{
    /// <summary>
    /// Storage model returned after creation, carrying the automation auth token when one can be
    /// found.
    /// </summary>
    public class StorageCreatedModel : StorageModel
    {
        public string EvvitorAuthToken {get; private set; }

        public StorageCreatedModel(IStorageContext context) : base(context)
        {
            EvvitorAuthToken = GetEvvitorAuthToken(context);
        }

        /// <summary>
        /// This method tries to read the auth token for using the public Data Api.
        ///
        /// If action was successful it returns the api token, if it fails, it returns null.
        /// </summary>
        /// <param name="context">The context of the current activated storage.</param>
        /// <returns>If called action was successful, the token is returned. Otherwise it returns null.</returns>
        private string GetEvvitorAuthToken(IStorageContext context)
        {
            if (context == null)
            {
                return null;
            }

            // Returns null when the storage's rules have no Automation facet.
            if (!context.Rules.Facets.TryGetValue(KnownFacetApiNames.Automation, out var facet))
            {
                return null;
            }

            var token = ContextToken.CreateContextToken(facet, context);
            // Only the first proxy beneath the root element is used; when there are several
            // tokens, the first is the one returned.
            var root = token.FacetView.DataSource.GetProxy(token, KnownRuleSetEntities.RootElementOriginKey);
            var proxy = token.FacetView.DataSource.GetProxies(token, root).FirstOrDefault();

            if (proxy == null)
            {
                return null;
            }

            // The returned value is read from the token attribute of the found entity.
            var originKey = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, KnownAttributeTypeApiNames.ATAutomationToken);

            return originKey;
        }
    }
}
