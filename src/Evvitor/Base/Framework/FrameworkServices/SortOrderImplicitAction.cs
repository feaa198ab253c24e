using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// The "Sort Order Implicit" action clears the sort order attribute of the entities related to
	/// the selected entity, so that no explicit sort order is set on them anymore.
	/// </summary>
	public class SortOrderImplicitAction : Configuration.Method.IViewContentAction
	{
		#region Private constants

		private const string SORT_ORTDER_ATTRIBUTE = "ATX_SORT_ORDER";

		#endregion

		#region Private members

		private readonly IContextService _contextService;

		#endregion

		#region Constructors

		/// <summary>
		/// Parameterless constructor.
		/// </summary>
		public SortOrderImplicitAction()
		{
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
			if (selection == null)
			{
				return new Configuration.OperationDataResult<bool>(
					false,
					Configuration.OperationResultType.Success,
					Resources.OpResult_NoElementSelected
				);
			}

			// Selection is already known to be non-null here, so only the proxy lookup can yield
			// null.
			var proxy = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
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
			ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
			IEntity entity = proxy?.PrimaryEntity;
			// Only the first dialog selection is read, and an empty dialog result gives null; a
			// null dialogResult itself would throw.
			var previousSelection = dialogResult.FirstOrDefault();
			var previousProxy = previousSelection?.FacetView.DataSource.GetProxy(previousSelection.Token, previousSelection.ContextKey);
			if (proxy == null)
			{
				return new Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult>(null, Configuration.OperationResultType.Error, null);
			}

			// The attribute is cleared on every entity reached from the related proxies, not on
			// the selected entity alone.
			IEnumerable<ProxyBase> proxies = selection.FacetView.DataSource.GetProxies(selection.Token, proxy);
			List<IEntity> entities = new List<IEntity>();
			foreach (var p in proxies)
			{
				// Each proxy can stand for several entities, so all of them are expanded and
				// collected before any change is made.
				entities.AddRange(EntityHelper.ExpandEntities(selection.Token, p));
			}

			foreach(var e in entities)
			{
				// Writing null removes the explicit order, so these entities fall back to their
				// implicit ordering.
				e.SetAttributeValue(SORT_ORTDER_ATTRIBUTE, CultureInfo.InvariantCulture, null);
			}

			// Success is reported even when no related entities were found and nothing was
			// cleared.
			return new Configuration.OperationDataResult<Configuration.Method.ViewContentActionResult>(
				new Configuration.Method.ViewContentActionResult(null, StorageUtility.YieldThis(selection))
			);
		}
		#endregion
	}
}
