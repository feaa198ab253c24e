/*
 * Lets the user force a diagram to be rendered again by nulling the stored image hash for the
 * current render mode and role. CanExecute offers it only in diagram views that have a context and
 * a release behaviour. It also requires that the selected proxy resolves to a mapped diagram or a
 * primary entity that is under release management or is a favorite link group. Execute resolves
 * the same item, derives the hash attribute type from the route's render mode and the token's
 * role, and clears that attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// <see cref="IViewContentAction"/> to reset the hash of the rendered diagram image, so that the diagram is rendered anew.
    /// </summary>
    public class RenderNewDiagramAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection is never offered the action.
            if (selection == null) return false;
            var context = selection.Token.Context;
            if (context == null) return false; // We need context -> offline mode
            if (selection.FacetView.Type != FacetViewType.Diagram) return false; // Check diagram view type, to prevent usage on other dialogs like "licensing"
            var behaviour = context.Behaviours.ReleaseBehaviour;
            if (behaviour == null) return false; 
            // The version key takes precedence over the context key, so a selected version is
            // addressed rather than the element.
            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            // A mapped diagram is preferred over the primary entity; both stay null when no proxy
            // is found.
            var item = (proxy?.GetMappedDiagram() ?? proxy?.PrimaryEntity);
            if (item == null) return false;

            // Items outside release management still qualify when they are diagrams recognised as
            // favorite link groups.
            return behaviour.IsUnderReleaseManagement(item) || (item is IDiagram d && PermaLinkUtility.IsFavoriteLinkGroup(d));
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Unlike the later failures, a null selection yields an error rather than a warning.
            if (selection == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            // The render mode is part of the attribute type name, so without it there is no hash
            // attribute to clear.
            if (selection.RouteData == null || string.IsNullOrWhiteSpace(selection.RouteData.RenderMode)) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, Resources.OpResult_ActionCouldNotBePerformed);

            // Repeats the lookup from CanExecute so the same item, mapped diagram first, is
            // cleared.
            var proxy = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            var item = (proxy?.GetMappedDiagram() ?? proxy?.PrimaryEntity);
            if (item == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, Resources.OpResult_ActionCouldNotBePerformed);

            // Clear the diagram image by setting the hash to null
            StorageUtility.SetAttributeValue(item, GetRenderModeHashAttributeType(selection), CultureInfo.CurrentUICulture, null);

            // The unchanged selection is returned in both positions of the result.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection.YieldThis(), selection.YieldThis()), OperationResultType.Success);
        }

        /// <summary>
        /// Builds the attribute type that holds the hash for one render mode and one role group.
        /// </summary>
        private static string GetRenderModeHashAttributeType(FacetViewSelection selection)
        {
            // Roles ordered below Editor share the Viewer hash and all others the Editor hash; for
            // example, render mode "Print" with a viewer role gives
            // "application/x-attribute.hash.svg.Print.Viewer".
            return "application/x-attribute.hash.svg." + selection.RouteData.RenderMode + ("." + ((selection.Token.Role < Role.Editor) ? "Viewer" : "Editor"));
        }
    }
}
