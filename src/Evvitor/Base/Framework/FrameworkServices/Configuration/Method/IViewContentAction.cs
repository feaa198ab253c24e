/*
 * Action on a FacetViewSelection. CanExecute wraps its yes-or-no answer in an OperationDataResult,
 * and Execute takes the selection together with the selections returned by a dialog and yields a
 * ViewContentActionResult.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public interface IViewContentAction
	{
		OperationDataResult<bool> CanExecute( FacetViewSelection selection );

		OperationDataResult<ViewContentActionResult> Execute( FacetViewSelection selection, System.Collections.Generic.IEnumerable<FacetViewSelection> dialogResult );
	}
}
