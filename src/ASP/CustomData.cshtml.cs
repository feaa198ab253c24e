#pragma warning disable 1591

namespace ASP
{
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.WebPages;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Details/CustomData.cshtml")]
    public class _Areas_BasePlugin_Views_Details_CustomData_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.CustomData>
    {
        public _Areas_BasePlugin_Views_Details_CustomData_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

PropertyGridGroupModel.FromViewDictionary(ViewData);

 ICustomViewService viewService = Model.ViewService.GetService();

   if (viewService != null) 
  {
     var script = viewService.Compile(Model.Key, Model.ViewService.Settings.Union(new[] { new KeyValueSetting { Name = "ko", Value = bool.TrueString } }), Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog) as string;
     if (script != null) 
    {
 Write(Html.Raw(script));
    }
  }
        }
    }
}
#pragma warning restore 1591
