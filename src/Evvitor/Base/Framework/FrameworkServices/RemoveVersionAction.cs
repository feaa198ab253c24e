using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// <see cref="IViewContentAction"/> to remove the specified version of an <see cref="IEntity"/>.
    /// </summary>
    public class RemoveVersionAction : IViewContentAction, ILongRunningAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null) return false; // Don't show any option to an invalid selection

            // Check if the action to delete the element is possible
            var dataSource = selection.Token.Facet.Type.DefaultView.DataSource;
            var proxy = dataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy == null) return false;

            // Check if the delete operation is allowed for the author or the current user is an architect
            var isAuthor = RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, "ATX_AUTHOR") == selection.Token.User.OriginKey;
            var isArchitect = selection.Token.User.IsInRole(Configuration.Rules.Role.Architect);
            if ((isAuthor || isArchitect) && dataSource.CanRemove(selection.Token, proxy)) return true;

            // All checks failed
            return false;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {   // If the selection is null or not valid do nothing
            if (selection == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            var behaviour = (selection.Token.Context.Behaviours.ReleaseBehaviour);

            // Retrieve the proxy to the current object
            var dataSource = selection.Token.Facet.Type.DefaultView.DataSource;
            // The version key wins over the context key, so a selected version is removed rather
            // than the element it belongs to.
            var proxy = dataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            // Retrieve the precomputed containers
            var versionContainerId = behaviour.GetVersionContainer(proxy.PrimaryEntity)?.OriginKey;
            // Both container keys are read before the removal, because the entity may no longer
            // resolve them afterwards.
            var elementContainerId = behaviour.GetElementContainer(proxy.PrimaryEntity)?.OriginKey;

            // Retrieve the parent before the item is removed
            var parentProxy = dataSource.GetParentProxy(selection.Token, proxy);

            // Remove the item
            var success = dataSource.Remove(selection.Token, proxy);
            if (!success) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            // The element that should be selected by default the next time
            var newSelection = GetNewSelection(selection.Token, parentProxy, elementContainerId, versionContainerId);

            // The previous selection is only reported when the next selection moves to a different
            // context; if newSelection is null, the null-conditional makes the comparison differ
            // from any non-null context key.
            var previousSelection = newSelection?.ContextKey != selection.ContextKey ? newSelection.YieldThis() : null;

            // The parent is refreshed alongside the removed selection, so its child list drops the
            // removed item.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(newSelection.YieldThis(), parentProxy != null ? new FacetViewSelection(selection.Token, parentProxy.Id).YieldThis() : null, selection.YieldThis(), inserts: previousSelection), OperationResultType.Success);
        }

        /// <summary>
        /// Gets the new selection for the element to be selected after the currently active element has been removed
        /// </summary>
        private static FacetViewSelection GetNewSelection(ContextToken token, ProxyBase parent, string elementContainerId, string versionContainerId)
        {
            // A token bound to the default view is used for the version container lookup, whatever
            // view the action ran from.
            var context = new ContextToken(token.Context, token.Role, token.User, token.Facet, token.Facet.Type.DefaultView, token.CancellationToken);
            var behaviour = context.Context.Behaviours.ReleaseBehaviour;
            var storage = context.Context.Storage;
            var elementContainer = storage.LoadByOriginKey<IEntity>(elementContainerId);
            // Without an element container the parent becomes the next selection, or nothing when
            // there is no parent.
            if (elementContainer == null) return parent != null ? new FacetViewSelection(token, parent.Id) : null;
            var versionContainer = storage.LoadByOriginKey<IEntity>(versionContainerId);
            // Without a version container, the last version of the element container is selected
            // with no variant or version.
            if (versionContainer == null) return new FacetViewSelection(token, behaviour.GetLastVersionEntity(elementContainer, token).OriginKey);
            // Otherwise both the element's last version and the variant or master of the version
            // container, with its last version, are selected.
            return new FacetViewSelection(token, behaviour.GetLastVersionEntity(elementContainer, token).OriginKey, null, behaviour.GetVariantOrMaster(versionContainer).Key, behaviour.GetLastVersionEntity(versionContainer, context)?.OriginKey);
        }
    }
}
