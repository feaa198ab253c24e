/*
 * Renders the help entries for a facet view selection as a partial view, with read-only session
 * state and the NoCache output cache profile.
 */
using System.Linq;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Controllers
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class HelpController : Controller
    {
        #region Action Methods

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult HelpIndex(FacetViewSelection selection)
        {
            // The help entries are materialized into a list before they reach the view.
            return PartialView(WebApplication.Current.StorageContext.GetHelp(selection).ToList());
        }
        #endregion
    }
}
