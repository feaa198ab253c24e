#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Web;
    using System.Web.WebPages;
    using System.Web.Mvc;
    using System.Web.Mvc.Html;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/LayoutView.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_LayoutView_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.LayoutFacetView>
    {
        public _Areas_BasePlugin_Views_Facet_LayoutView_cshtml()
        {
        }
        public override void Execute()
        {
            var layout = Model;

WriteLiteral("\r\n\r\n");

            var ctx = (IContext)WebApplication.Current.StorageContext;

            Write(LayoutHelpers.GetLayoutView(layout, ctx, item => new HelperResult(__razor_template_writer => {

WriteLiteralTo(__razor_template_writer, "<div>\r\n");

                   string url = $"{item.Type}";
                   Html.RenderAction(url,
                                     "Facet", new
                                     {
                                        plugin = "BasePlugin",
                                        facetType = ((FacetView)layout).FacetType.Name,
                                        role = WebApplication.CurrentRoleString ?? "",
                                        key = item.Key
                                     });

WriteLiteralTo(__razor_template_writer, "\r\n    </div>\r\n");

            })));

WriteLiteral("\r\n");

        }
    }
}
#pragma warning restore 1591
