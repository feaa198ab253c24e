namespace ASP
{
#line hidden

    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.RegularExpressions;
    using Evvitor.Base.WebUtilities;
    using System;
    using System.Diagnostics.Tracing;
    using System.Web;
    using System.Web.Http;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;

    [System.CodeDom.Compiler.GeneratedCode("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/PropertyGrid.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_PropertyGrid_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetView>
    {
        public _Areas_BasePlugin_Views_Facet_PropertyGrid_cshtml()
        {
        }
        public override void Execute()
        {

            WriteLiteral("<div");

            WriteLiteral(" class=\"PZ-Facet-Container\"");

            WriteLiteral(">\r\n\r\n");

            if (!Model.HideToolbar)
            {

                WriteLiteral("        <pz-toolbar");

                WriteLiteral(" ng-if=\"!isInModal\"");

                WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

                WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 222), Tuple.Create("\"", 253)
                , Tuple.Create(Tuple.Create("", 235), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 235), false)
                );

                WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 254), Tuple.Create("\"", 298)
                , Tuple.Create(Tuple.Create("", 271), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 271), false)
                );

                WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 299), Tuple.Create("\"", 342)
                , Tuple.Create(Tuple.Create("", 317), Tuple.Create<System.Object, System.Int32>(Model.FacetType.GroupKey, 317), false)
                );

                WriteLiteral(">\r\n        </pz-toolbar>\r\n");

            }

            WriteLiteral("\r\n    <div");

            WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 386), Tuple.Create("\"", 453)
            , Tuple.Create(Tuple.Create("", 396), Tuple.Create("init('", 396), true)
            , Tuple.Create(Tuple.Create("", 402), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 402), false)
            , Tuple.Create(Tuple.Create("", 429), Tuple.Create("',", 429), true)
            , Tuple.Create(Tuple.Create(" ", 431), Tuple.Create("'", 432), true)
            , Tuple.Create(Tuple.Create("", 433), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 433), false)
            , Tuple.Create(Tuple.Create("", 451), Tuple.Create("')", 451), true)
            );

            WriteLiteral(" class=\"PZ-Property-Grid\"");

            WriteLiteral(">\r\n    </div>\r\n\r\n\r\n</div>");

        }
    }
}
#pragma warning restore 1591
