#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.IO;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    
    #line 1 "..\..\Views\Tiles\DashboardBarTile.cshtml"
    using Evvitor.Web.Interfaces.TileModels;
    
    #line default
    #line hidden
    using Microsoft.Web.Infrastructure.DynamicValidationHelper;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Tiles/DashboardBarTile.cshtml")]
    public class _Views_Tiles_DashboardBarTile_cshtml : System.Web.Mvc.WebViewPage<DashboardBarTileModel>
    {
        public _Views_Tiles_DashboardBarTile_cshtml()
        {
        }
        public override void Execute()
        {
            
            #line 3 "..\..\Views\Tiles\DashboardBarTile.cshtml"
  
    Layout = null;

            
            #line default
            #line hidden
WriteLiteral("\r\n\r\n<script");

WriteLiteral(" type=\"text/javascript\"");

WriteLiteral(">\r\n    $(function () {\r\n        //Dashbaord Bar [{ Argument: \"Management\", Value" +
": 12 }, { Argument: \"Kern\", Value: 25 }, { Argument: \"Unterstuetzung\", Value: 18" +
" }]\r\n       var chart = new Chart( $(\"#BarContainer_");

            
            #line 7 "..\..\Views\Tiles\DashboardBarTile.cshtml"
                                        Write(ViewBag.GroupId);

            
            #line default
            #line hidden
WriteLiteral("\"), {\r\n            equalBarWidth: false,\r\n            dataSource: ");

            
            #line 9 "..\..\Views\Tiles\DashboardBarTile.cshtml"
                   Write(Html.Raw(Model.DataSource));

            
            #line default
            #line hidden
WriteLiteral(",\r\n            commonSeriesSettings: {\r\n                argumentField: \"Argumen" +
"t\",\r\n                type: \"bar\",\r\n                hoverMode: \"allArgumentPoints\"" +
",\r\n                selectionMode: \"allArgumentPoints\",\r\n                label: {\r\n" +
"                    visible: false,\r\n                    format: \"fixedPoint\",\r\n " +
"                   precision: 0\r\n                }\r\n            },\r\n            s" +
"eries: {\r\n                argumentField: \"Argument\",\r\n                valueField: " +
"\"Value\",\r\n                name: \"Process Age\",\r\n                type: \"bar\",\r\n    " +
"            color: \"#8DC54B\"\r\n            },\r\n            legend: {\r\n            " +
"    visible: false,\r\n                verticalAlignment: \"bottom\",\r\n               " +
" horizontalAlignment: \"center\"\r\n            },\r\n            tooltip: {\r\n         " +
"       enabled: true\r\n            },\r\n            argumentAxis: {\r\n                " +
"label: {\r\n                    font: { color: \'");

            
            #line 35 "..\..\Views\Tiles\DashboardBarTile.cshtml"
                                     Write(Evvitor.Base.WebUtilities.WebApplication.Current.Properties.GetProperty("Theme.Color.Overview.Text", "#444"));

            
            #line default
            #line hidden
WriteLiteral("\' }\r\n                }\r\n            },\r\n            valueAxis: {\r\n       " +
"         label: {\r\n                    font: { color: \'");

            
            #line 40 "..\..\Views\Tiles\DashboardBarTile.cshtml"
                                     Write(Evvitor.Base.WebUtilities.WebApplication.Current.Properties.GetProperty("Theme.Color.Overview.Text", "#444"));

            
            #line default
            #line hidden
WriteLiteral("\' }\r\n                }\r\n            },\r\n            title: \"\"\r\n        });\r\n" +
"    });\r\n</script>\r\n\r\n<div");

WriteAttribute("id", Tuple.Create(" id=\"", 1842), Tuple.Create("\"", 1880)
            
            #line 48 "..\..\Views\Tiles\DashboardBarTile.cshtml"
, Tuple.Create(Tuple.Create("", 1847), Tuple.Create("DashboardBarTile_", 1847), true)
            
            #line 48 "..\..\Views\Tiles\DashboardBarTile.cshtml"
            , Tuple.Create(Tuple.Create("", 1864), Tuple.Create<System.Object, System.Int32>(ViewBag.GroupId
            
            #line default
            #line hidden
, 1864), false)
);

WriteAttribute("class", Tuple.Create(" class=\"", 1881), Tuple.Create("\"", 1921)
, Tuple.Create(Tuple.Create("", 1889), Tuple.Create<System.Object, System.Int32>(Model.CssClass
, 1889), false)
, Tuple.Create(Tuple.Create(" ", 1904), Tuple.Create("ELROTIX-DashboardTile", 1905), true)
);

WriteLiteral(">\r\n    <div>\r\n        <canvas");

WriteAttribute("id", Tuple.Create(" id=\"", 1951), Tuple.Create("\"", 1985)
            
            #line 50 "..\..\Views\Tiles\DashboardBarTile.cshtml"
, Tuple.Create(Tuple.Create("", 1956), Tuple.Create("BarContainer_", 1956), true)
            
            #line 50 "..\..\Views\Tiles\DashboardBarTile.cshtml"
            , Tuple.Create(Tuple.Create("", 1969), Tuple.Create<System.Object, System.Int32>(ViewBag.GroupId
            
            #line default
            #line hidden
, 1969), false)
);

WriteLiteral(" style=\"width: 100%; height: 100%;\"");

WriteLiteral("></canvas>\r\n    </div>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
