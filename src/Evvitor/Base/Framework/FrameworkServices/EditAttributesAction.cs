/*
 * Writes the property values of an edited copy of a released element back to the element inside
 * one storage transaction. The edited copy comes from the first dialog selection. The private
 * CanExecute gates both the public availability check and Execute, and it strips selection keys
 * first. Execute then checks the copy for missing mandatory values. Inside the transaction it
 * records a workflow history entry with an HTML diff, copies the properties, removes the edited
 * copy and commits. After the commit it requeues auto transitions when AT_VALID_FROM changed.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices;

/// <summary>
///     This view content action stores property updates for an element version. Removed properties are ignored.
/// </summary>
public class EditAttributesAction : ValidatingViewContentActionBase
    , ILongRunningAction
{
    /// <summary>
    /// Localizable key for the hint shown as a dialog when the mandatory check in Execute fails.
    /// </summary>
    internal const string MISSING_MANDATORY_HINT_TEXT_KEY = "MissingMandatoryHint";
    /// <summary>
    /// Attribute read from the edited proxy and written to the history entry only when
    /// EditAttributesCommentFeature is activated; the same applies to the links attribute below.
    /// </summary>
    internal const string REASON_FOR_REVISION_ATTRIBUTE_NAME = "ATX_REASON_FOR_ATTRIBUTE_REVISION";
    internal const string REASON_LINKS_ATTRIBUTE_NAME = "ATX_REASON_FOR_REVISION_LINKS";

    /// <summary>
    /// Performs the checks shared by both public entry points and hands the resolved proxy and the
    /// key-stripped selection back to Execute through the out parameters.
    /// </summary>
    private OperationDataResult<bool> CanExecute(
        FacetViewSelection selection,
        out ProxyBase selectionProxy,
        out FacetViewSelection newSelection)
    {
        // Both the local and the out selection become the key-stripped selection, so every later
        // step and Execute work on the element itself rather than a selected sub-item.
        newSelection = selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);

        var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

        selectionProxy = selection.FacetView.DataSource.GetProxy(selection);
        if (selectionProxy == null)
        {
            // A plain false result with no message, unlike the warning cases below.
            return false;
        }

        if (releaseBehaviour.IsUnderExternalVersionManagement(selectionProxy.PrimaryEntity))
        {
            return new OperationDataResult<bool>(
                false,
                OperationResultType.Warning,
                Resources.OpResult_ElementUnderExternalVersionManagement);
        }

        // Only elements whose state is in the released category can be edited through this action.
        if (!releaseBehaviour.IsInStateCategoryReleased(selectionProxy.PrimaryEntity))
        {
            return false;
        }

        // Editing is refused only when the element type is restricted by permissions and the
        // element also lacks EditElement permission; unrestricted types pass without the
        // per-element check.
        if (!PermissionHelper.IsNotRestrictedByPermissions(
                selection.Token,
                selectionProxy.ElementType) &&
            !PermissionHelper.IsPermitted(
                selection.Token,
                selectionProxy.PrimaryEntity,
                PermissionType.EditElement))
        {
            return new OperationDataResult<bool>(
                false,
                OperationResultType.Warning,
                Resources.Modelling_NoEditPermissions);
        }

        return true;
    }

    /// <inheritdoc />
    public override OperationDataResult<bool> CanExecute(
        FacetViewSelection selection)
    {
        // Discards the proxy and stripped selection, which only Execute needs.
        return this.CanExecute(
            selection,
            out _,
            out _);
    }

    /// <inheritdoc />
    public override OperationDataResult<ViewContentActionResult> Execute(
        FacetViewSelection selection,
        IEnumerable<FacetViewSelection>? dialogResult)
    {
        // A missing dialog result is treated as an error.
        if (dialogResult is null)
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error);
        }

        var canExecute = this.CanExecute(
            selection,
            out var oldProxy,
            out selection);
        // Only the Data flag is checked, so a warning such as the external version management
        // message becomes a plain error here.
        if (!canExecute.Data)
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error);
        }

        // Only the first dialog selection is used; it carries the edited copy.
        var taskView = dialogResult.FirstOrDefault();
        if (taskView is null)
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error);
        }

        var newProxy = taskView.FacetView.DataSource.GetProxy(taskView);
        if (newProxy == null)
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error);
        }

        // On this path the edited copy is still removed from its data source when allowed, so it
        // is not left behind by the failed action.
        if (selection == null)
        {
            if (taskView.FacetView.DataSource.CanRemove(
                    taskView.Token,
                    newProxy))
            {
                taskView.FacetView.DataSource.Remove(
                    taskView.Token,
                    newProxy);
            }

            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error);
        }

        // Validates mandatory properties across every mandatory culture; missing ones are listed
        // by localized display name, sorted and joined with ", ", for example "Area, Owner".
        if (!taskView.Token.ValidatePropertiesOfKindType(
                newProxy,
                KindType.Mandatory,
                out var missingProperties,
                taskView.Token.Context.MandatoryCultures))
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                OperationResultType.Error,
                Resources.MissingProperties,
                string.Join(
                    ", ",
                    missingProperties.Select(
                            x => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                                x,
                                newProxy.Context.Storage))
                        .OrderBy(
                            x => x)
                        .ToArray()));
        }

        // Properties are read through a token filtered to the edited proxy; the dictionary
        // compares GroupItem keys case-insensitively, so ToDictionary throws if two items differ
        // only in key case.
        var newToken = ContextToken.CreateContextTokenWithExtendedFilters(
            taskView.Token,
            newProxy);

        var newProperties = taskView.FacetView.DataSource.GetProperties(newToken)
            .ToDictionary(
                p => p.GroupItem,
                GenericEqualityComparer<GroupItem>.Create(
                    g => g.Key,
                    StringComparison.OrdinalIgnoreCase));

        // A second mandatory check that also considers the original proxy; it returns a warning
        // shown as a dialog before any transaction is opened.
        if (!AllMandatoryFieldsFilled(
                newProxy,
                newToken,
                newProperties,
                oldProxy))
        {
            return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(),
                    OperationResultType.Warning)
                .SetMessage(
                    FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                        FrameworkServicesLocalizationUtility.AsLocalizable(
                            MISSING_MANDATORY_HINT_TEXT_KEY),
                        newProxy.Context.Storage))
                .SetOutput(OperationResultOutput.Dialog);
        }

        // Nothing below is persisted unless Commit is reached; early returns leave the scope
        // uncommitted when it is disposed.
        using var transactionScope = new TransactionScope(selection.Token.Context.Storage);

        // A privileged token on the "Detail" facet view with the "OnlyEditAttributesSource" filter
        // reads the original element's values.
        var oldToken = ContextToken.CreateContextTokenWithExtendedFilters(
            ContextToken.CreateFacetViewContextToken(
                ContextToken.CreatePrivilegedContextToken(selection.Token),
                "Detail"),
            oldProxy,
            "OnlyEditAttributesSource");
        // Old values are limited to group items that also exist in the edited set, so both
        // dictionaries share the same keys for the diff and the copy.
        var oldProperties = oldToken.FacetView.DataSource.GetProperties(oldToken)
            .Where(
                p => newProperties.ContainsKey(p.GroupItem))
            .ToDictionary(
                p => p.GroupItem,
                GenericEqualityComparer<GroupItem>.Create(
                    g => g.Key,
                    StringComparison.OrdinalIgnoreCase));

        // The privileged form of the edited token is used for the copy, the diff and the feature
        // check.
        var newPrivilegedToken = ContextToken.CreatePrivilegedContextToken(
            newToken);

        // The history entry is written inside the open scope before the copy runs.
        selection.Token.Context.Behaviours.ReleaseBehaviour.AppendToWorkflowHistory(
            oldProxy.PrimaryEntity,
            "OTX_EV_MODIFIED",
            e =>
            {
                // The event name is a localized string resolved with the context passed to the
                // callback.
                e.SetAttributeValue(
                    "AT_NAME",
                    c => selection.Token.Context.GetStrings(c)
                        .Localize(
                            "ReleaseCycleDiagram.EventAttributesChanged"));

                // Each value is paired with a null second element before being handed to
                // ChangeInformation, which renders the old-to-new difference as HTML.
                e.SetAttributeValue(
                    "ATX_CHANGES",
                    c => new ChangeInformation(
                            oldProxy,
                            oldProperties.Select(
                                    d => (d.Key, d.Value))
                                .ToDictionary(
                                    x => x.Key,
                                    x => (x.Value, (object?)null),
                                    GenericEqualityComparer<GroupItem>.Create(
                                        g => g.Key,
                                        StringComparison.OrdinalIgnoreCase)),
                            oldToken,
                            newProxy,
                            newProperties.Select(
                                    d => (d.Key, d.Value))
                                .ToDictionary(
                                    x => x.Key,
                                    x => (x.Value, (object?)null),
                                    GenericEqualityComparer<GroupItem>.Create(
                                        g => g.Key,
                                        StringComparison.OrdinalIgnoreCase)),
                            newPrivilegedToken,
                            c)
                        .GenerateDiffHtml(
                            false));

                // Without this feature the entry holds only the name and the change diff.
                if (!newPrivilegedToken.Context.ActivatedFeatures.Contains(
                        "EditAttributesCommentFeature"))
                {
                    return;
                }

                e.SetAttributeValue(
                    REASON_FOR_REVISION_ATTRIBUTE_NAME,
                    newProxy.GetAttributeValue(
                        REASON_FOR_REVISION_ATTRIBUTE_NAME));
                e.SetAttributeValue(
                    REASON_LINKS_ATTRIBUTE_NAME,
                    newProxy.GetAttributeValue(
                        REASON_LINKS_ATTRIBUTE_NAME));
            },
            false);

        // oldNewProperties receives old/new value pairs per property, and the auto transition
        // check below reads it after the commit. A related item that could not be added or
        // removed fails the action, and the transaction is left without commit.
        var copyResult = CopyProperties(
            oldProxy,
            oldToken,
            oldProperties,
            newProxy,
            newPrivilegedToken,
            newProperties,
            out var oldNewProperties);
        // Any non-success result, warnings included, is returned with the copy's own message.
        if (copyResult.Type != OperationResultType.Success)
        {
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(),
                copyResult.Type,
                copyResult.Message);
        }

        var oldSelection = selection;
        // The returned selection keeps the selection key only for Related facet views; otherwise
        // it points at the element itself.
        var newSelection = new[]
        {
            new FacetViewSelection(
                oldSelection.Token,
                oldSelection.ContextKey,
                selection.FacetView.Type.HasFlag(
                    FacetViewType.Related)
                    ? oldSelection.SelectionKey
                    : null,
                oldSelection.VariantKey,
                oldSelection.VersionKey)
        }.AsEnumerable();

        // The edited copy is removed inside the scope before the commit.
        if (taskView.FacetView.DataSource.CanRemove(
                newToken,
                newProxy))
        {
            taskView.FacetView.DataSource.Remove(
                newToken,
                newProxy);
        }

        transactionScope.Commit();

        // if AT_VALID_FROM changed -> requeue autotransitions
        if (oldNewProperties.TryGetFirst(
                x => "AT_VALID_FROM".Equals(
                         x.Key
                            ?.Key) && x.Value.Item1 is not null &&
                     !x.Value.Item1.Equals(
                         x.Value.Item2),
                out var autoState))
        {
            // Reached only when the AT_VALID_FROM entry has a non-null first value that differs
            // from its second value. The context is cast with as, so the result is null when it is
            // not an IStorageContext, and it is passed on unchanged. Queued auto transitions are
            // dequeued and then queued again using that first value converted to DateTime.
            var storageContext = newPrivilegedToken.Context as IStorageContext;
            ExternalServiceUtility.DequeueAutoTransitions(
                oldProxy.PrimaryEntity,
                storageContext);
            ExternalServiceUtility.QueueAutoTransitions(
                oldProxy.PrimaryEntity,
                Convert.ToDateTime(
                    autoState.Value.Item1),
                storageContext);
        }

        // Success carries the rebuilt selection, so the view can select the edited element.
        return new OperationDataResult<ViewContentActionResult>(
            new ViewContentActionResult(
                selections: newSelection),
            OperationResultType.Success);
    }
}
