/*
 * Starts a distribution export from a selected connection and reports whether one can be started.
 * CanExecute looks only at the first selected proxy, which must be an OTX_SLAVE_STORAGE entity
 * whose state is AVTX_CONNECTION_ESTABLISHED and whose IS_EXECUTING attribute is not true. Execute
 * sets that attribute before handing the export to the plugin behaviour. The completion callback
 * or a failure clears it again, so a running export blocks a second start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices;

/// <summary>
/// Class StartDistributionAction.
/// </summary>
internal class StartDistributionAction : IViewContentAction
{
    /// <summary>
    /// Attribute type key of the flag that marks a running distribution; it is stored on the first
    /// selected proxy.
    /// </summary>
    private const string IS_EXECUTING = "application/x-attribute.is-executing";

    /// <summary>Determines whether this instance can execute the specified selection.</summary>
    /// <param name="selection">The selection.</param>
    /// <returns>OperationDataResult&lt;System.Boolean&gt;.</returns>
    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
        var connection = selection.GetAllSelectedProxys().FirstOrDefault();

        if (connection == null)
        {
            return false;
        }
        if (!"OTX_SLAVE_STORAGE"
            .Equals(connection.PrimaryEntityType.Key ?? "", StringComparison.Ordinal))
        {
            return false;
        }

        // The state is compared as text, so a missing value becomes an empty string and counts as
        // not established.
        var isConnectionEstablished = "AVTX_CONNECTION_ESTABLISHED"
            .Equals($"{connection.GetAttributeValue("AT_STATE_1")}", StringComparison.Ordinal);
        // A missing or unparsable flag leaves isExecuting false. Example: with the state
        // established and the flag "True", result is false and carries the distribution-is-running
        // message; with the flag absent, result is true and carries no message.
        bool.TryParse($"{connection.GetAttributeValue(IS_EXECUTING, CultureInfo.InvariantCulture)}",
            out var isExecuting);
        var result = isConnectionEstablished && !isExecuting;
        var message = Resources.OpResult_ConnectionNotEstablished;

        if (isExecuting)
        {
            message = Resources.OpResult_DistributionIsRunning;
        }

        // Success carries no message; an error carries the running message when a distribution is
        // executing, otherwise the not-established message.
        return new OperationDataResult<bool>(result, result
            ? OperationResultType.Success
            : OperationResultType.Error, result ? null : message);
    }

    /// <summary>Executes the specified selection.</summary>
    /// <param name="selection">The selection.</param>
    /// <param name="dialogResult">The dialog result.</param>
    /// <returns>OperationDataResult&lt;ViewContentActionResult&gt;.</returns>
    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
        IEnumerable<FacetViewSelection> dialogResult)
    {
        // These steps run before the try block, so an exception while building the token or
        // inserting the setting is not caught here.
        var context = selection.Token.Context;
        var role = selection.Token.Role;
        var facet = context.Rules.Facets["DistributionExporter"];
        var facetType = facet.Type;
        var facetView = facetType.DefaultView;
        var dataSource = facetView.DataSource;
        // The token uses the storage's system user with the DistributionExporter facet and its
        // default view, while the role comes from the selection's token.
        var token = new ContextToken(context, role, context.Storage.GetSystemUser(),
            facet, facetView);
        // A DistributionExporterSetting object is inserted through the view's data source and then
        // passed to StartExport.
        var distEx =
            dataSource.Insert(token, null, "DistributionExporterSetting", null);
        var selectionProxies = selection.GetAllSelectedProxys();

        try
        {
            // The flag is set before the export starts, so CanExecute already refuses a second
            // start while this one runs.
            selectionProxies.FirstOrDefault()
                .SetAttributeValue(IS_EXECUTING, CultureInfo.InvariantCulture, true);

            // The callback clears the flag when the export finishes; if StartExport returns a
            // non-success result, the flag is cleared here as well.
            if (context.Behaviours.PluginBehaviour.StartExport(token, selection.Token,
                    distEx, selectionProxies,
                    () =>
                    {
                        selectionProxies.FirstOrDefault()
                            .SetAttributeValue(IS_EXECUTING, CultureInfo.InvariantCulture,
                                false);
                    }).Type.In(OperationResultType.Success))
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(selection),
                    OperationResultType.Success, Resources.OpResult_DistributionStarted);
            }

            selectionProxies.FirstOrDefault()
                .SetAttributeValue(IS_EXECUTING, CultureInfo.InvariantCulture, false);
        }
        catch (Exception ex)
        {
            // Clearing the flag on an exception lets the connection be started again; the
            // exception is logged and the method falls through to the warning result.
            selectionProxies.FirstOrDefault()
                .SetAttributeValue(IS_EXECUTING, CultureInfo.InvariantCulture, false);
            ex.LogException();
        }

        // Reached after any non-success start or caught exception, reported as a warning rather
        // than an error.
        return new OperationDataResult<ViewContentActionResult>(
            new ViewContentActionResult(selection), OperationResultType.Warning,
            Resources.OpResult_DistributionNotStarted);
    }
}
