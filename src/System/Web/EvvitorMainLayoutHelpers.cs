/*
 * Builds head fragments for the main layout: a meta tag with the signed-in user name, site and
 * page titles, and link and script tags for per-tenant resources. Resource URLs are app-relative
 * paths made from WebApplication.CurrentStorageCollection and the app's Tenant, resolved by
 * UrlHelper.Content inside the private RenderScript and RenderStyle helpers. Titles come from the
 * view's model when it implements IPageTitle, otherwise from the web site title.
 */
using System.Text;
using System.Web.Mvc;
using System.Web.WebPages;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;

namespace System.Web {
    public static class EvvitorMainLayoutHelpers {

        public static MvcHtmlString RenderCurrentUserTag(this ControllerContext context) {
            var url = new UrlHelper(context.RequestContext, System.Web.Routing.RouteTable.Routes);
            var tag = new TagBuilder("meta");
            tag.Attributes.Add("name", "SY.USER");
            // The null-conditional chain gives an empty content attribute when there is no current
            // context, user or identity, so the tag is still emitted.
            tag.Attributes.Add("content", HttpContext.Current?.User?.Identity?.Name ?? string.Empty);
            return MvcHtmlString.Create(tag.ToString(TagRenderMode.SelfClosing));
        }

        public static MvcHtmlString RenderPageTitle(this WebPageBase webPage) {

            // Renders only the page title, without the site title prefix, and nothing when the
            // model is not an IPageTitle.
            return new MvcHtmlString(HasPageTitle(webPage) ? GetPageTitle(webPage) : string.Empty);
        }

        public static MvcHtmlString RenderScripts(this ControllerContext context, WebApplication app) {

            var url = new UrlHelper(context.RequestContext, System.Web.Routing.RouteTable.Routes);
            var sb = new StringBuilder();
            // Client.js is emitted before JavaFile.js, so the browser loads and runs it first.
            sb.Append(RenderScript(context, url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/Client.js"));
            sb.Append(RenderScript(context,url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/JavaFile.js"));
            return MvcHtmlString.Create(sb.ToString());
        }
        public static MvcHtmlString RenderStyles(this ControllerContext context, WebApplication app) {

            var url = new UrlHelper(context.RequestContext, System.Web.Routing.RouteTable.Routes);
            var sb = new StringBuilder();
            // One stylesheet per entry in CssFile, addressed by index: a length of 2 yields
            // CssFile/0.css and CssFile/1.css, and a length of 0 yields no tags.
            for (int i = 0; i < app.GetClientProcessor().CssFile.Length; i++)
            {
                sb.Append(RenderStyle(context, url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/CssFile/{i}.css"));
            }
            return MvcHtmlString.Create(sb.ToString());
        }
        public static MvcHtmlString RenderStylesAndScripts(this ControllerContext context, WebApplication app) {

            var url = new UrlHelper(context.RequestContext, System.Web.Routing.RouteTable.Routes);
            var sb = new StringBuilder();
            for (int i = 0; i < app.GetClientProcessor().CssFile.Length; i++)
            {
                // Unlike RenderStyles and RenderScripts, every URL here carries the CompilationId
                // as a query value, so the URLs change whenever that id changes.
                sb.Append(RenderStyle(context, url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/CssFile/{i}.css?compilationId={app.StorageContext.Configuration.CompilationId}"));
            }
            sb.Append(RenderScript(context, url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/Client.js?compilationId={app.StorageContext.Configuration.CompilationId}"));
            sb.Append(RenderScript(context, url, $"~/{WebApplication.CurrentStorageCollection}/{app.Tenant}/Resources/JavaFile.js?compilationId={app.StorageContext.Configuration.CompilationId}"));
            return MvcHtmlString.Create(sb.ToString());
        }

        public static MvcHtmlString RenderTitle(this WebPageBase webPage) {

            if (HasPageTitle(webPage))
            {
                // For a site title "Shop" and a page title "Cart" this yields "Shop - Cart".
                return new MvcHtmlString(string.Format("{0} - {1}", WebApplication.Current.WebExport.WebSite.Title, GetPageTitle(webPage)));
            }
            return new MvcHtmlString(string.Format("{0}", WebApplication.Current.WebExport.WebSite.Title));
        }

        private static string GetPageTitle(WebPageBase webPage) {

            // The cast to WebViewPage relies on callers checking HasPageTitle first. Titles
            // flagged IsAlreadyLocalized pass through unchanged, and the others go through
            // Localize.
            if (((WebViewPage)webPage).Model is IPageTitle result)
            {
                return result.IsAlreadyLocalized ? result.PageTitle : result.PageTitle.Localize();
            }
            return WebApplication.Current.WebExport.WebSite.Title.Value;
        }

        private static bool HasPageTitle(WebPageBase webPage) {
            return webPage is WebViewPage && ((WebViewPage)webPage).Model is IPageTitle;
        }

        private static string RenderScript(ControllerContext context, UrlHelper helper, string url) {
            var tag = new TagBuilder("script");
            tag.Attributes.Add("type", "text/javascript");
            // Content resolves the leading "~/" against the application root.
            tag.Attributes.Add("src", helper.Content(url));
            return tag.ToString(TagRenderMode.Normal);
        }

        private static string RenderStyle(ControllerContext context, UrlHelper helper, string url) {
            var tag = new TagBuilder("link");
            tag.Attributes.Add("type", "text/css");
            tag.Attributes.Add("rel", "stylesheet");
            tag.Attributes.Add("href", helper.Content(url));
            return tag.ToString(TagRenderMode.SelfClosing);
        }
    }
}
