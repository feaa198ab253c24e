/*
 * Base for plug-in MVC areas. The area name comes from the subclass name, and five routes are
 * mapped under a shared prefix of storagecollection, tenant, data and lcid segments followed by
 * the area name. Every route is limited to the controller namespaces found in the subclass's
 * assembly under its own namespace. PluginBase can hold such an instance and calls RegisterArea on
 * it during Install.
 */
using System.Linq;
using System.Web.Mvc;
using System.Web.WebPages;
using RazorGenerator.Mvc;
using Evvitor.Base.WebUtilities;
using System.Web;
using System;

namespace Evvitor.Web.Interfaces
{
    public abstract class PluginAreaRegistration: AreaRegistration
    {
        /// <summary>
        /// Holds the MVC Controller base type, used to test assignability while scanning the
        /// assembly.
        /// </summary>
        private static Type controllerType = typeof(Controller);

        public override string AreaName
        {
            get
            {
                // Example: a subclass named ReportsAreaRegistration gives the area "Reports".
                // Replace removes every occurrence of the text, not only a suffix, and a name
                // without it is used unchanged.
                return GetType().Name.Replace("AreaRegistration", string.Empty);
            }
        }

        /// <summary>
        /// Namespaces of all concrete controllers in the plug-in's assembly. They limit the area's
        /// routes to this assembly's controllers, so a controller with the same name in another
        /// plug-in is not picked. The assembly is scanned again on every read. Only the namespaces under the
        /// registration's own count: a plug-in built into the web application's assembly would otherwise also name
        /// the application's controllers, and a name found in both (Home) would be ambiguous.
        /// </summary>
        public string[] ControllerNamespaces
        {
            get
            {
                // The Ordinal StartsWith is case-sensitive, and it also accepts sibling namespaces
                // that share the prefix, so Plugin.Reports matches Plugin.ReportsExtra.
                return GetType().Assembly.GetTypes()
                    .Where((type) => controllerType.IsAssignableFrom(type) && !type.IsAbstract && type.Namespace.StartsWith(GetType().Namespace, StringComparison.Ordinal))
                    .Select((type) => type.Namespace)
                    .Distinct()
                    .ToArray();
            }
        }

        /// <summary>
        /// Routes are tried in the order they are added. The patterns with both a render segment
        /// and an extension come first, and the plain {controller}/{action}/{id} route comes last,
        /// for URLs without an extension. Example: a URL ending Home/Index/5.print.html fills id 5,
        /// render print and extension html through the first route.
        /// </summary>
        public override void RegisterArea(AreaRegistrationContext context)
        {
            // storagecollection defaults to WebApplication.ExportSubFolderName, while tenant, data
            // and lcid default to optional.
            context.MapApplicationRoute(
                string.Format("{0}_default_render_extension", AreaName),
                "{storagecollection}/{tenant}/{data}/{lcid}/" + AreaName + "/{controller}/{action}/{id}.{render}.{extension}",
                new { storagecollection = Base.WebUtilities.WebApplication.ExportSubFolderName, controller = "Home", action = "Index", id = UrlParameter.Optional, tenant = UrlParameter.Optional, data = UrlParameter.Optional, lcid = UrlParameter.Optional }, ControllerNamespaces);

            context.MapApplicationRoute(
                string.Format("{0}_default_main_render_extension", AreaName),
                "{storagecollection}/{tenant}/{data}/{lcid}/" + AreaName + "/{controller}/{action}.{render}.{extension}",
                new { storagecollection = Base.WebUtilities.WebApplication.ExportSubFolderName, controller = "Home", action = "Index", tenant = UrlParameter.Optional, data = UrlParameter.Optional, lcid = UrlParameter.Optional }, ControllerNamespaces);

            // Unlike the first route, this one gives id no default, so the id segment must be
            // present.
            context.MapApplicationRoute(
                string.Format("{0}_default_extension", AreaName),
                "{storagecollection}/{tenant}/{data}/{lcid}/" + AreaName + "/{controller}/{action}/{id}.{extension}",
                new { storagecollection = Base.WebUtilities.WebApplication.ExportSubFolderName, controller = "Home", action = "Index", tenant = UrlParameter.Optional, data = UrlParameter.Optional, lcid = UrlParameter.Optional }, ControllerNamespaces);

            context.MapApplicationRoute(
                string.Format("{0}_default_main_extension", AreaName),
                "{storagecollection}/{tenant}/{data}/{lcid}/" + AreaName + "/{controller}/{action}.{extension}",
                new { storagecollection = Base.WebUtilities.WebApplication.ExportSubFolderName, controller = "Home", action = "Index", id = UrlParameter.Optional, tenant = UrlParameter.Optional, data = UrlParameter.Optional, lcid = UrlParameter.Optional }, ControllerNamespaces);

            // This route has no default controller, so the controller segment must be given.
            context.MapApplicationRoute(
                string.Format("{0}_default", AreaName),
                "{storagecollection}/{tenant}/{data}/{lcid}/" + AreaName + "/{controller}/{action}/{id}",
                new { storagecollection = Base.WebUtilities.WebApplication.ExportSubFolderName, action = "Index", id = UrlParameter.Optional, tenant = UrlParameter.Optional, data = UrlParameter.Optional, lcid = UrlParameter.Optional }, ControllerNamespaces);
            
        }
    }
}
