/*
 * Offers a view action that saves the selected item as a favorite link in the groups picked in a
 * dialog. CanExecute checks that a selection, its context, a release behaviour and a proxy with a
 * primary entity are all present. Execute then loads the entity by the selection's context key and
 * builds perma-link properties for it. It hands those properties, together with the dialog result,
 * to PermaLinkUtility to add the favorites.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class FavoriteAddLinkAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Each failed check returns a bare false through the implicit conversion to
            // OperationDataResult<bool>, so no error type or message is attached here.
            if (selection == null)
            {
                return false;
            }

            var context = selection.Token.Context;
            if (context == null)
            {
                return false;
            }

            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            var entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity == null)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            var entity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);

            var linkProps = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context,
                selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_CONTAINER");

            // dialogResult carries the groups chosen in the dialog; the returned result yields the
            // same selection back to the view.
            PermaLinkUtility.AddFavoritesToGroup(selection.Token.Context, linkProps, dialogResult);

            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(null, StorageUtility.YieldThis(selection)));
        }
    }
}
