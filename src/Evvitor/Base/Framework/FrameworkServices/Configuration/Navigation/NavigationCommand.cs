/*
 * Navigation commands numbered in two runs: None through ConfirmationDialog take 0 to 13, and the
 * second run starts again at 100.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    public enum NavigationCommand
    {
        None,
        SignOut,
        NavigateToHome,
        NavigateToFacet,
        NavigateToFacetView,
        NavigateToInternalUrl,
        ClientScript,
        Dialog,
        SwitchRole,
        Action,
        CloseDialog,
        ExecuteUrl,
        ConfirmAction,
        ConfirmationDialog,

        /// <summary>
        /// From here the values run on from 100, so NavigateFromFilterItem is 101 and UserProfile
        /// is 112; inserting a member inside either run renumbers every later member of that run.
        /// </summary>
        NavigateToWebPage = 100,
        NavigateFromFilterItem,
        Empty,
        LogOn,
        Plugin,
        Governance,
        Plan,
        BulkOperation,
        Dashboard,
        DropDown,
        DropDownMenu,
        Help,
        UserProfile,
    }
}
