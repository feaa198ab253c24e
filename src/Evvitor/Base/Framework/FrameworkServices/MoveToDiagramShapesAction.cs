/*
 * Repeats the base class's three CanExecute checks unchanged and inherits the move itself, so both
 * actions accept the same selections.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// Diagram Action to move shapes to another diagram.
	/// </summary>
	public class MoveToDiagramShapesAction : MoveDiagramShapesAction
	{
		/// <inheritdoc/>
		public override OperationDataResult<bool> CanExecute(FacetViewSelection selection, IEnumerable<ProxyBase> proxies)
		{
			// Resolves the proxy of the context element alone, as the base class does.
			var proxy = selection.FacetView.DataSource.GetProxy(new FacetViewSelection(selection.Token, selection.ContextKey, null, null, selection.VersionKey, null, selection.RouteData));
			if (proxy == null)
			{
				return false;
			}

			if (!proxy.ElementType.IsValidByRoles(Role.Editor))
			{
				return new OperationDataResult<bool>(false, OperationResultType.UnAuthorized, Resources.UnAuthorized);
			}

			// A read-only proxy returns false, which converts implicitly to a failed result.
			if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
			{
				return false;
			}

			return true;
		}
	}
}
