using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Provides the functionality of adding a multiple subscriptions in one step.
    /// </summary>
    public class AddMultipleSubscriptionAction: AddSubscriptionAction
    {
        /// <summary>
        /// Creates subscriptions for the selected proxies.
        /// </summary>
        /// <param name="selection">FacetViewSelection correlated to the executed action.</param>
        /// <param name="dialogResult">The result of user interaction with the taskdialog initiated by either this action or a previous action.</param>
        /// <returns>An <see cref="OperationDataResult{ViewContentActionResult}"/>.</returns>
        public override OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // One subscription link is created per selected proxy, each labelled
            // "AVTX_LINK_TO_CONTAINER".
            foreach (ProxyBase proxy in selection.GetAllSelectedProxys())
            {
                PermaLinkProperties permaLink = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, proxy.PrimaryEntity, selection.VersionKey, proxy.Id,"AVTX_LINK_TO_CONTAINER");
                IUser user = selection.Token.User;
                // All links go into the user's first subscription link group; First throws if none
                // is returned.
                SubscriptionLinkGroup subscriptionLinkGroup = PermaLinkUtility.GetOrCreateSubscriptionLinkGroups(user).First();
                PermaLinkUtility.CreateSubscriptionLink(selection.Token.Context,subscriptionLinkGroup, permaLink);

            }

            // The original selection is handed back as the result.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new[]
                    {
                        selection
                    }
                ),
                OperationResultType.Success);
        }
    }
}
