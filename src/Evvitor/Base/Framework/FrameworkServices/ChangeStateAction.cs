/*
 * Changes the release-cycle state of a versioned element by copying values from a dialog's result
 * proxy onto the element's proxy. CanExecute gates the action on role, diagram size, version
 * management, edit permission and authorship or architect rights, mostly giving a reason when it
 * refuses. Execute copies the dialog's properties, then sets the dialog's state on the element. It
 * accepts the change only if the state stuck or the release-cycle diagram gained a layer. On
 * success it removes the dialog proxy from its data source and returns the element's selection
 * plus its container as changed.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Action provider that changes the state of a release cycle element
    /// </summary>
    internal class ChangeStateAction : IViewContentAction, ILongRunningAction
    {
        /// <summary>
        /// CanExecute method of ChangeStateAction
        /// </summary>
        /// <param name="selection">Current selection</param>
        /// <returns>Whether or not the current element can be processed via this action</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            // Roles at or below Access get a plain false with no message; the check relies on the
            // ordering of Role values.
            if (selection.Token.Role <= Role.Access)
                return false;

            // Non-related views target the version key, falling back to the context key, while
            // related views target the selected row. Execute repeats this rule, so both methods
            // resolve the same element.
            var targetKey = (selection.FacetView.Type & FacetViewType.Related) != FacetViewType.Related ? selection.VersionKey ?? selection.ContextKey : selection.SelectionKey;

            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, targetKey);
            // A diagram already at its shape threshold blocks the action before any permission
            // check.
            if (proxy != null && DiagramHelper.DiagramMaximumThresholdReached(proxy.GetMappedDiagram()))
            {
                return new OperationDataResult<bool>(
                    false,
                    OperationResultType.Error,
                    Resources.OpResult_NumberOfShapesMaximumExceeded);
            }

            var element = proxy?.PrimaryEntity;
            var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            if (element?.Storage == null || releaseBehaviour == null)
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);

            // Only elements that are both under version management and version entities qualify;
            // others return false without a message.
            if (!(releaseBehaviour.IsUnderVersionManagement(element) && releaseBehaviour.IsVersionEntity(element)))
                return false;

            if (releaseBehaviour.IsUnderExternalVersionManagement(element))
                return new OperationDataResult<bool>(
                    false,
                    OperationResultType.Warning,
                    Resources.OpResult_ElementUnderExternalVersionManagement);

            if (!PermissionHelper.IsPermitted(selection.Token, element, PermissionType.EditElement))
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NotAuthorizedForMakingChanges);

            // Authorship is decided by comparing the origin key of the ATX_AUTHOR relation with
            // the token user's.
            var isAuthor = RelatedEntitiesContext.GetOriginKey(element, "ATX_AUTHOR", null) == selection.Token.User.OriginKey;
            var isCurrentUserArchitect = selection.Token.User.IsInRole(Role.Architect);

            // With ArchitecturalPermissionsFeature active, the per-element
            // EditArchitecturalElement permission replaces the Architect role check. Example: a
            // non-author in the Architect role who lacks that permission is refused.
            if (selection.Token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
            {
                isCurrentUserArchitect = PermissionHelper.IsPermitted(selection.Token, element, PermissionType.EditArchitecturalElement);
            }

            if (!isAuthor && !isCurrentUserArchitect)
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NotAuthorizedForMakingChanges);


            return true;
        }

        /// <summary>
        /// Execute method of ChangeStateAction
        /// </summary>
        /// <param name="selection">Current selection</param>
        /// <param name="dialogResult">Optional parameter for chosen dialog selections</param>
        /// <returns>OperationDataResult containing an instance of ViewContentActionResult</returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            if (dialogResult == null)
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>()), OperationResultType.Error,
                                                                        Resources.OpResult_NoElementSelected);

            FacetViewSelection resultSelection = null;
            ProxyBase resultProxy = null;

            // With no selection only the dialog proxy is removed, and the result is still reported
            // as an error.
            if (selection == null)
            {
                // Special logic for delete button because there is no current selection and the contexts are all wrong for back propagation
                resultSelection = dialogResult.FirstOrDefault();
                resultProxy = resultSelection?.FacetView.DataSource.GetProxy(resultSelection);
                if (resultProxy != null && resultSelection != null && resultSelection.FacetView.DataSource.CanRemove(resultSelection.Token, resultProxy))
                    resultSelection.FacetView.DataSource.Remove(resultSelection.Token, resultProxy);
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>()), OperationResultType.Error,
                                                                        Resources.OpResult_NoElementSelected);
            }

            var targetKey = (selection.FacetView.Type & FacetViewType.Related) != FacetViewType.Related ? selection.VersionKey ?? selection.ContextKey : selection.SelectionKey;

            resultSelection = dialogResult.FirstOrDefault();
            if (resultSelection == null)
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>()), OperationResultType.Error, Resources.OpResult_NoElementSelected);
            resultProxy = resultSelection?.FacetView.DataSource.GetProxy(resultSelection);
            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, targetKey);
            var element = proxy?.PrimaryEntity;
            var sourceElement = resultProxy?.PrimaryEntity;
            var releaseCycleBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            var method = selection.Token.Context.Method;
            var type = releaseCycleBehaviour.GetReleaseCycleElementType(element);
            // Token whose filters are extended by the dialog proxy; it is used only to list the
            // dialog data source's properties.
            var deeperToken = ContextToken.CreateContextTokenWithExtendedFilters(resultSelection.Token, resultProxy, new string[] { });

            // If the element, its storage, the release behaviour, the dialog's entity, the method
            // or the element's release-cycle type is missing, the dialog proxy is discarded and a
            // warning returned.
            if (element?.Storage == null || releaseCycleBehaviour == null || sourceElement == null || method == null || type == null)
            {
                if (resultSelection.FacetView.DataSource.CanRemove(resultSelection.Token, resultProxy))
                    resultSelection.FacetView.DataSource.Remove(resultSelection.Token, resultProxy);
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            // Every dialog property is copied onto the element before the states are compared, so
            // other edited values are applied even when the state turns out unchanged.
            foreach (var property in resultSelection.FacetView.DataSource.GetProperties(deeperToken))
            {
                if (property.IsAttribute(resultSelection.Token.Context, out var attributeType))
                {
                    if (type.StateAttribute.Equals(attributeType.Name, StringComparison.Ordinal))
                    {
                        if ("DialogProxyValueProvider".Equals(MethodHelper.GetAttributeTypeRef(method, sourceElement, attributeType.Name)?.ValueProviderDefinition?.Implementation))
                        {
                            // Do not copy the state attribute to break the circle
                            continue;
                        }
                    }

                    // Attribute properties are copied only when both the dialog's and the
                    // element's entity types declare that attribute.
                    if (!(resultProxy.PrimaryEntityType.AttributeTypes.ContainsKey(attributeType.Name) &&
                        proxy.PrimaryEntityType.AttributeTypes.ContainsKey(attributeType.Name)))
                    {
                        continue;
                    }
                }

                var entityType = MethodHelper.FindEntityType(method, element);
                // Related-context attributes known to the element's entity type are copied as raw
                // attribute values. Other writable properties go through the proxy getter and
                // setter, and read-only ones are skipped.
                if (property.IsAttributeOfRelatedContext(resultSelection.Token.Context, out var attribute) && entityType.AttributeTypes.ContainsKey(attribute.Key))
                {
                    var value = StorageUtility.GetAttributeValue(sourceElement, attribute);
                    element.SetAttributeValue(attribute.Key, value);
                }
                else if (!property.IsReadOnly && !property.IsReadOnlyEnforced)
                {
                    property.Setter.Invoke(proxy, selection.Token, property.Getter.Invoke(resultProxy, resultSelection.Token));
                }
                
            }
            var oldState = element.GetAttributeValue<string>(type.StateAttribute, CultureInfo.InvariantCulture);
            var newState = sourceElement.GetAttributeValue<string>(type.StateAttribute, CultureInfo.InvariantCulture);
            // A null or identical new state ends here as a success with a not-changed message,
            // after the dialog proxy is removed.
            if (newState == null || oldState == newState)
            {
                if (resultSelection.FacetView.DataSource.CanRemove(resultSelection.Token, resultProxy))
                    resultSelection.FacetView.DataSource.Remove(resultSelection.Token, resultProxy);
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Success, Resources.OpResult_StateNotChanged);
            }

            // The diagram's highest layer id is captured before the state is set, so
            // CheckStateChange can tell whether setting it added a layer.
            var releaseCycleDiagram = element.GetReleaseCycleDiagram();
            var maxLayerId = releaseCycleDiagram.GetMaxLayerId();

            element.SetAttributeValue(type.StateAttribute, newState);
            // A failed check returns a warning with the could-not-change message.
            if (!CheckStateChange(element, type, releaseCycleDiagram, maxLayerId, oldState))
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Warning, Resources.OpResult_StateCouldNotChanged);
            }

            var selectionToken = selection.Token;
            var contextKey = selection.ContextKey;
            // The selection key is kept only for related views, matching the target-key rule
            // above.
            var selectionKey = (selection.FacetView.Type & FacetViewType.Related) != 0 ? selection.SelectionKey : null;
            var versionKey = selection.VersionKey;

            IEnumerable<FacetViewSelection> changedSelection =
                new FacetViewSelection(selectionToken, contextKey, selectionKey, selection.VariantKey, versionKey).YieldThis();
            var container = releaseCycleBehaviour.GetElementContainer(element);
            if (container != null)
            {
                // Union adds the container's selection, so the container is reported as changed
                // alongside the element.
                changedSelection = changedSelection.Union(new FacetViewSelection(selection.Token, container.OriginKey).YieldThis());
            }

            if (resultSelection.FacetView.DataSource.CanRemove(resultSelection.Token, resultProxy))
                resultSelection.FacetView.DataSource.Remove(resultSelection.Token, resultProxy);
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, changedSelection), OperationResultType.Success);
        }

        /// <summary>
        /// Treats the change as applied when the state attribute no longer reads as oldState, or
        /// when the diagram's maximum layer id grew. Example: old state A is set to B. If the
        /// attribute still reads A but the max layer id went from 3 to 4, the result is true; with
        /// the id still 3 it is false.
        /// </summary>
        private bool CheckStateChange(IEntity entity, ReleaseCycleElementType type, IDiagram releaseCycleDiagram,
                                      int maxLayerId, string oldState)
        {
            if (oldState != entity.GetAttributeValue<string>(type.StateAttribute, CultureInfo.InvariantCulture)) return true;
            var newMaxLayerId = releaseCycleDiagram.GetMaxLayerId();
            if (newMaxLayerId > maxLayerId) return true;
            return false;
        }
    }

   
}
