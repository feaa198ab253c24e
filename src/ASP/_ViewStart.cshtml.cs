#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Transactions;
    using System.ComponentModel.DataAnnotations;
    
    using System.Security.Principal;

    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/_ViewStart.cshtml")]
    public class __ViewStart_cshtml : System.Web.Mvc.ViewStartPage
    {
        public override void Execute()
        {
            var query = HttpContext.Current.Request.QueryString;
            var routeValues = HttpContext.Current.Request.RequestContext.RouteData.Values;

            bool isDialog = routeValues.ContainsKey("isDialog") ||
                bool.TrueString.Equals(query["isDialog"], StringComparison.InvariantCultureIgnoreCase);

            if (isDialog)
            {
                 Layout = "~/Views/Shared/_Dialogs.cshtml";
            }
            else
            {
                Layout = "~/Views/Shared/_Layout.cshtml";
            }
        }
    }
}
#pragma warning restore 1591
