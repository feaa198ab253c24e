/*
 * Offers a copy-to-diagram variant of shape copying that inherits all copying behaviour and
 * changes only the availability check.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CopyToDiagramShapesAction : CopyDiagramShapesAction
    {
        /// <summary>
        /// Runs the same checks as the base class except the read-only test, so a proxy the data
        /// source reports as read-only still allows this action.
        /// </summary>
        public override OperationDataResult<bool> CanExecute(FacetViewSelection selection, IEnumerable<ProxyBase> proxies)
        {
            var proxy = selection.FacetView.DataSource.GetProxy(new FacetViewSelection(selection.Token, selection.ContextKey, versionKey: selection.VersionKey, routeData: selection.RouteData));
            if (proxy == null)
            {
                return false;
            }

            if (!UserUtility.IsValidByRoles(proxy.ElementType, Role.Editor))
            {
                return new OperationDataResult<bool>(false, OperationResultType.UnAuthorized, Resources.UnAuthorized);
            }

            return true;
        }
    }
}
