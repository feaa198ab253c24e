/*
 * Refreshes the child relations of a selected proxy through its facet type's data source. When the
 * proxy's entity has a release cycle diagram, the change is recorded in that entity's workflow
 * history as an HTML diff. CanExecute requires a selected proxy, an architect user, and either one
 * of three listed entity type keys or data-source approval, and the entity must not be expired.
 * Execute looks up the proxy and data source again, passes the flags below into the refresh, and
 * uses the added and removed children it returns for the history entry.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    public class RefreshChildRelationsAction : IViewContentAction, ILongRunningAction
    {
        /// <summary>
        /// <value>A flag which defines whether this action is forcing the creation of child relations.</value>
        /// </summary>
        private readonly bool _forceCreation = true;

        /// <summary>
        /// <value>A flag which defines whether this action if logging/putting the changes to the release cycle diagram.</value>
        /// </summary>
        private readonly bool _logToReleaseCycleDiagram = true;

        private readonly bool _tryDeleteSecondaryToExpired;

        #region IViewContentAction members

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // checks

            var proxy = selection.GetAllSelectedProxys().FirstOrDefault();
            // Only the first selected proxy counts, and without one the action is refused as an
            // invalid operation.
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var user = selection.Token.User;
            // Users outside the Architect role get a not-authorized error before any type or state
            // checks run.
            if (!user.IsInRole(Role.Architect))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NotAuthorizedForMakingChanges);
            }

            // workaround for the moment, to allow making changes on process on expired release cycle diagrams for enhancing documentation rule info BUG 102716
            if (proxy.PrimaryEntityType.Key.In("MTX_MAIN_PROCESS", "MTX_CUSTOMER_EXPERIENCE_MANAGEMENT_DIAGRAM", "OT_RISK")
                || selection.FacetView.DataSource.CanRefreshChildRelations(selection.Token, proxy))
            {
                // Even listed types or data-source-approved proxies are refused once their primary
                // entity is in the expired release state.
                if (!selection.Token.Context.Behaviours.ReleaseBehaviour.IsInStateExpired(proxy.PrimaryEntity))
                {
                    // Converted implicitly to a successful OperationDataResult<bool>.
                    return true;
                }
            }

            // Reached when the type is neither listed nor approved, or when the entity is expired.
            return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.NotPossible);
        }

        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            if (selection == null)
            {
                throw new ArgumentNullException(nameof(selection));
            }

            var context = selection.Token.Context;
            var proxy = selection.GetAllSelectedProxys().FirstOrDefault();
            if (proxy == null)
            {
                // With no selected proxy, Execute returns a warning instead of throwing.
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning);
            }

            // The hierarchical view's data source is preferred, with the default atomic facet view
            // as fallback. A null facet type, or one with neither view, ends in a warning.
            var dataSource = (proxy.FacetType?.HierarchicalView ?? proxy.FacetType?.DefaultAtomicFacetView)?.DataSource;
            if (dataSource == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning);
            }

            // The refresh fills newChildren and removedChildren, which the history entry below
            // reads, with _forceCreation passed as true.
            dataSource.RefreshChildRelations(selection.Token, proxy, out var newChildren, out var removedChildren, this._tryDeleteSecondaryToExpired, this._forceCreation);

            // Only whether a release cycle diagram exists matters, so the diagram itself is
            // discarded.
            if (this._logToReleaseCycleDiagram && proxy.PrimaryEntity.TryGetReleaseCycleDiagram(out _))
            {
                context.Behaviours.ReleaseBehaviour.AppendToWorkflowHistory(
                    proxy.PrimaryEntity,
                    "OTX_EV_MODIFIED",
                    e =>
                    {
                        e.SetAttributeValue("AT_ID", "state");

                        // The name and changes attributes are set as functions of a culture, so
                        // their text is produced per culture when requested.
                        e.SetAttributeValue(
                            "AT_NAME",
                            c => context.GetStrings(c).Localize("ReleaseCycleDiagram.ChildRelationsRefreshed"));

                        // The lambda captures the two child lists from the refresh, so the diff
                        // reflects exactly what this call changed.
                        e.SetAttributeValue("ATX_CHANGES", c => this.GenerateDiffHtml(c, newChildren, removedChildren));
                    },
                    false);
            }

            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null, null, null, true), OperationResultType.Success);
        }

        #endregion

        /// <summary>
        /// Added children become spans and removed children become struck-through s elements, each
        /// name HTML-encoded, e.g. an added child "A &amp; B" gives &lt;span
        /// class="edit-attributes-added"&gt;A &amp;amp; B&lt;/span&gt;. With no changes, only the
        /// empty div remains.
        /// </summary>
        private string GenerateDiffHtml(CultureInfo c, IEnumerable<ProxyBase> newChildren, IEnumerable<ProxyBase> removedChildren)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"edit-attributes-description\">");
            foreach (var newChild in newChildren)
            {
                sb.Append("<span class=\"edit-attributes-added\">" + WebUtility.HtmlEncode(newChild.GetName(null, false, c)) + "</span>");
            }

            foreach (var removedChild in removedChildren)
            {
                sb.Append("<s class=\"edit-attributes-removed\">" + WebUtility.HtmlEncode(removedChild.GetName(null, false, c)) + "</s>");
            }

            sb.Append("</div>");

            return sb.ToString();
        }
    }
}
