using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Adds a subscription of an entity.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.Method.IViewContentAction" />
    public class AddSubscriptionAction : IViewContentAction
    {
        /// <summary>
        /// Indicates whether the content action can be executed in the current context.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>Returns a data result that indicates whether the content action can be executed in the current context.</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Every missing prerequisite yields a plain false, with no error message, so the
            // action is hidden instead of being reported.
            if (selection == null) return false;
            IContext context = selection.Token.Context;
            if (context == null) return false;
            ReleaseCycleBehaviourBase behaviour = context.Behaviours.ReleaseBehaviour;
            if (behaviour == null) return false;
            IEntity entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity == null)
                return false;
            var elementType = context.RuleSet.GetElementType(entity);
            if (elementType == null)
                return false;

            // With the category feature turned on, the element type's own setting decides on its
            // own and release management is not checked.
            if (context.ActivatedFeatures.Contains("SubscriptionForCategoryFeature"))
                return elementType.EnableSubscription;


            // Without that feature only elements under release management can be subscribed to.
            return behaviour.IsUnderReleaseManagement(entity);
        }

        /// <summary>
        /// Executes this content action for a specific facet view selection.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <param name="dialogResult">The dialog result.</param>
        /// <returns>Returns a data result that is filled with a view content action result that indicates if the selected elements should be pasted in their target location.</returns>
        public virtual OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var entity = selection.Token.Context.Storage.LoadByOriginKey<IEntity>(selection.ContextKey);
            // The link points to the container of the selected element, together with its version
            // and selection keys.
            PermaLinkProperties permaLinkProperties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_CONTAINER");
            IUser user = selection.Token.User;
            // The user's first subscription link group receives the new link; the call creates
            // groups when there are none yet.
            SubscriptionLinkGroup subscriptionLinkGroup = PermaLinkUtility.GetOrCreateSubscriptionLinkGroups(user).First();
            PermaLinkUtility.CreateSubscriptionLink(selection.Token.Context, subscriptionLinkGroup, permaLinkProperties);
            // The selection is returned unchanged, so the view stays where it was after
            // subscribing.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Success);
        }
    }
}
