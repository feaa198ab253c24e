using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices { 
    /// <summary>This is used as a Action detail macro when creating facet (and maybe other) permanent links internally. </summary>
    public class PermaLinkShowDialogAction : IViewContentAction { 
        #region IViewContentAction Members
        /// <summary>Tests if this action can be executed. </summary>
        /// <param name="selection">The selection.</param>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection) { 
            // A null selection is refused with no message, and a missing proxy with a warning.
            if (selection == null) {
                return false;
            }
            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);

            if (proxy == null) {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, message: Resources.OpResult_NoElementSelected);
            }

            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult) {
            // Does nothing itself; any work is left to whatever dialog the action is wired to.
            return new OperationDataResult<ViewContentActionResult>(null);
        }
        #endregion
    }
}
