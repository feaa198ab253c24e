using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// The "Sort Order Explicit" action sets the sort order attribute for selected entity based on selection order.
	/// After executing this action, the selected entity has a sort order which is smaller than the sort order
	/// of entities which were selected before and greater than the sort order of entities which have been
	/// selected later.
	/// </summary>
	public class SortOrderExplicitAction : Configuration.Method.IViewContentAction
	{
		#region Private constants

		private const string SORT_ORDER_ATTRIBUTE = "ATX_SORT_ORDER";

		#endregion

		#region Private members

		private readonly IContextService _contextService;

		#endregion

		#region Constructors

		/// <summary>
		/// Parameterless constructor.
		/// </summary>
		public SortOrderExplicitAction()
		{
			// The service is resolved once at construction, so an action instance keeps the
			// context service that was registered when it was created.
			this._contextService = ServiceLocator.Current.GetService<IContextService>();

			var context = _contextService.Current;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Called to check whether the operation can be executed in the current context.
		/// </summary>
		/// <param name="selection">A selection, consisting of a single facet view item.</param>
		/// <returns>
		/// <see cref="true"/> if the operation can be executed, <see cref="false"/> otherwise.
		/// </returns>
		public Configuration.OperationDataResult<bool> CanExecute(FacetViewSelection selection)
		{
			// A missing selection is reported as a successful check with a false result, so the
			// caller gets a message rather than an error.
			if (selection == null)
			{
				return new Configuration.OperationDataResult<bool>(
					false,
					Configuration.OperationResultType.Success,
					Resources.OpResult_NoElementSelected
				);
			}

			var proxy = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
			// The action only needs a primary entity to exist; the kind of entity is not checked
			// here.
			IEntity entity = proxy?.PrimaryEntity;
			if (entity == null)
			{
				return new Configuration.OperationDataResult<bool>(
					false,
					Configuration.OperationResultType.Success,
					Resources.OpResult_NoElementSelected
				);
			}

			return new Configuration.OperationDataResult<bool>(true);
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
		public Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			// Execute relies on CanExecute having run, so a null selection or facet view is not
			// guarded here.
			var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
			IEntity entity = proxy?.PrimaryEntity;
			if (proxy == null)
			{
				return new Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult>(null, Configuration.OperationResultType.Error, null);
			}

			// A false result from the helper is treated as "not supported" and returned as a
			// warning, not an error.
			if (EntityHelper.SetOrderingAttribute(selection.Token, proxy))
			{
				return new Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult>(
					new Configuration.Method.ViewContentActionResult(null, StorageUtility.YieldThis(selection))
				);
			}

			return new Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult>(
				null,
				Configuration.OperationResultType.Warning,
				Resources.OpResult_OperationNotSupported
			);
		}
		#endregion
	}
}
