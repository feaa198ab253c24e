// Stands in for PrecompiledMvcView of RazorGenerator.Mvc: renders one precompiled view class like MVC's RazorView
// renders a view compiled at run time (helpers, the master/layout override, the _ViewStart pages).
using System;
using System.IO;
using System.Reflection;
using System.Web.Mvc;
using System.Web.WebPages;

namespace RazorGenerator.Mvc
{
    public class PrecompiledMvcView : IView
    {
        private static readonly PropertyInfo OverriddenLayoutPath =
            typeof(WebViewPage).GetProperty("OverridenLayoutPath", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly string _virtualPath;
        private readonly string _masterPath;
        private readonly Type _type;
        private readonly bool _runViewStartPages;

        public PrecompiledMvcView(string virtualPath, string masterPath, Type type, bool runViewStartPages)
        {
            _virtualPath = virtualPath;
            _masterPath = masterPath;
            _type = type;
            _runViewStartPages = runViewStartPages;
        }

        public void Render(ViewContext viewContext, TextWriter writer)
        {
            // RazorGenerator's view is handed an IViewPageActivator to create the page, so MVC's
            // dependency resolver can supply it. This stub calls Activator.CreateInstance, which
            // needs a public parameterless constructor.
            var webViewPage = Activator.CreateInstance(_type) as WebViewPage
                ?? throw new InvalidOperationException("The view '" + _virtualPath + "' is no WebViewPage.");
            webViewPage.VirtualPath = _virtualPath;
            webViewPage.ViewContext = viewContext;
            webViewPage.ViewData = viewContext.ViewData;
            webViewPage.InitHelpers();
            if (!string.IsNullOrEmpty(_masterPath))
                OverriddenLayoutPath?.SetValue(webViewPage, _masterPath);

            WebPageRenderingBase startPage = _runViewStartPages
                ? StartPage.GetStartPage(webViewPage, "_ViewStart", new[] { "cshtml" })
                : null;
            webViewPage.ExecutePageHierarchy(new WebPageContext(viewContext.HttpContext, null, null), writer, startPage);
        }
    }
}
