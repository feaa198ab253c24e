using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using static Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedEntitiesContext;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Copies the attribute values entered in a dialog onto the selected element, or onto its
    /// version when a version key is present.
    /// </summary>
    internal class AggregatedMaturityAction : IViewContentAction
    {
        #region IViewContentAction Members

        /// <summary>
        /// Implementation of <see cref="IViewContentAction.CanExecute(FacetViewSelection)"/>.
        /// </summary>
        /// <param name="selection">
        /// The current selected facet view.
        /// </param>
        /// <returns>
        /// An <see cref="OperationDataResult{T}"/>, which indicates, whether the view action can be executed or not.
        /// Data is <c langword="true"/> if the view action can be executed; otherwise, <c langword="false"/>.
        /// </returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }

            // The version key takes precedence over the context key, the same rule Execute uses.
            IEntity entity = selection.FacetView.DataSource.GetProxy(
                selection.Token, (selection.VersionKey ?? selection.ContextKey))?.PrimaryEntity;

            ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            if (entity == null || entity.Storage == null || releaseBehaviour == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            return true;
        }

        /// <summary>
        /// Implementation of <see cref="IViewContentAction.Execute(FacetViewSelection, IEnumerable{FacetViewSelection})"/>.
        /// </summary>
        /// <param name="selection">
        /// The current selected facet view.
        /// </param>
        /// <param name="dialogResult">Sequence of facet view selections that contain the respective selected elements within the dialog.</param>
        /// <returns>
        /// An <see cref="OperationDataResult{T}"/> which indicates the result of the operation.
        /// </returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
           
            if (selection == null || dialogResult == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>(), null, null, false, null, false, false, null),
                    OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }
            
            // Get the current proxy.
            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection.Token, (selection.VersionKey ?? selection.ContextKey));
            IEntity entity = proxy?.PrimaryEntity;

            // Get the dialog request and get the proxy for it.
            ProxyBase dialogProxy = dialogResult.FirstOrDefault()?.FacetView.DataSource.GetProxy(dialogResult.First());
            IEntity dialogEntity = dialogProxy?.PrimaryEntity;

            ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            Evvitor.Base.Framework.Method.IMethod method = selection.Token.Context.Method;
            ReleaseCycleElementType releaseCycleElementType = releaseBehaviour?.GetReleaseCycleElementType(entity);

            // Every dependency of the copy is checked up front. A missing one gives a warning
            // rather than an error, and it echoes the selection back.
            if (entity == null ||
                entity.Storage == null ||
                releaseBehaviour == null ||
                dialogEntity == null ||
                method == null ||
                releaseCycleElementType == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, selection.YieldThis(), null, null, false, null, false, false, null),
                    OperationResultType.Warning,
                    Resources.OpResult_NoElementSelected);
            }

            // Copy all dialog provided attributes except the state attribute, regardless of what maybe already exists on the element. (adapted from Release Cycle)
            entity.Storage.CopyAttributes(
                dialogEntity.Storage,
                dialogEntity,
                entity,
                null,
                options: new StorageCopyOptions(selection.Token.User)
                            {
                                BeforeCopyAttribute = a =>
                                !releaseCycleElementType.StateAttribute.Equals(a.Type) &&
                                "DialogProxyValueProvider".Equals(
                                    method.GetAttributeTypeRef(
                                        dialogEntity,
                                        a.Type)?.ValueProviderDefinition?.Implementation),
                                EventLog = selection.Token.Context.EventLog,
                            });

            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(null, selection.YieldThis(), null, null, false, null, false, false, null),
                OperationResultType.Success,
                null);
        }
        #endregion
    }
}
