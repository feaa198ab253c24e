using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// The "NavigateToConnectedItemsAction" determines the best FacetView for navigating into the
	/// context of connected items.
	/// </summary>

	public class NavigateToConnectedItemsAction : Configuration.Method.IViewContentAction, Configuration.Method.ILongRunningAction
	{
		#region Public methods

		/// <summary>
		/// Called to check whether the operation can be executed in the current context.
		/// </summary>
		/// <param name="selection">A selection, consisting of a single facet view item.</param>
		/// <returns>
		/// A data structure containing information about the result of the operation, a list of
		/// selections that should replace the initial selection and the containing view, if the operation
		/// can be executed.
		/// </returns>
		public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
		{
			if(selection == null)
			{
				return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NoElementSelected);
			}
			// A version key, when present, takes precedence over the context key, so the check
			// applies to that specific version.
			IEntity entity = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey)?.PrimaryEntity;
			var versionBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
			// Without a release behaviour, versioning cannot be judged, so the action is offered
			// as unavailable with a warning.
			if (entity == null || entity.Storage == null || versionBehaviour == null)
			{
				return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
			}

			// Only version entities under internal version management qualify; external version
			// management rules the action out.
			return versionBehaviour.IsUnderVersionManagement(entity)
				&& versionBehaviour.IsVersionEntity(entity)
				&& !versionBehaviour.IsUnderExternalVersionManagement(entity);
		}

		/// <summary>
		/// Called to execute the operation in the current context. Before executing, <see cref="CanExecute"/> must
		/// be called to ensure that the operation is able to be executed.
		/// </summary>
		/// <param name="selection">A selection, consisting of a single facet view item.</param>
		/// <param name="dialogResult">The selections returned by a previous dialog, if any.</param>
		/// <returns>
		/// A data structure containing information about the result of the operation, a list of
		/// selections that should replace the initial selection and the containing view, if the operation
		/// was successful.
		/// </returns>
		public OperationDataResult<Configuration.Method.ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			string viewKey = "ConnectedItems";
			// The indexer is used directly, so the facet type must define a "ConnectedItems" view
			// unless its lookup returns null for a missing key.
			FacetView facetView = selection.Facet.Type.FacetViews[viewKey];
			var token = new ContextToken(selection.Token.Context, selection.Token.Role, selection.Token.User, selection.Facet, facetView ?? selection.FacetView, selection.Token.CancellationToken);
			// Context, variant and version keys are kept, so the new view opens on the same item
			// and version.
			var newSelection = new FacetViewSelection(token, selection.ContextKey, null, selection.VariantKey, selection.VersionKey);
			return new OperationDataResult<Configuration.Method.ViewContentActionResult>(new Configuration.Method.ViewContentActionResult(StorageUtility.YieldThis(newSelection)));
		}
		#endregion
	}
}
