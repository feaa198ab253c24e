// Stands in for PrecompiledMvcEngine of RazorGenerator.Mvc (not served): a view engine over the view classes compiled
// into an assembly (the ASP.* classes), found by their [PageVirtualPath]; it also serves them to WebPages
// (IVirtualPathFactory) so layouts, partials and _ViewStart pages resolve to the same classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using System.Web.WebPages;

namespace RazorGenerator.Mvc
{
    public class PrecompiledMvcEngine : VirtualPathProviderViewEngine, IVirtualPathFactory
    {
        private readonly IDictionary<string, Type> _mappings;

        /// <summary>
        /// Unlike RazorGenerator's engine, this stub takes no base virtual path and has no
        /// PreemptPhysicalFiles or UsePhysicalViewsIfNewer option. FileExists never looks at
        /// physical .cshtml files, so a view path exists only when a compiled class carries it.
        /// </summary>
        public PrecompiledMvcEngine(Assembly assembly)
        {
            _mappings = GetLoadableTypes(assembly)
                .Where(t => typeof(WebPageRenderingBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new { Type = t, Attribute = t.GetCustomAttribute<PageVirtualPathAttribute>() })
                .Where(m => m.Attribute != null)
                .GroupBy(m => m.Attribute.VirtualPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Type, StringComparer.OrdinalIgnoreCase);

            AreaViewLocationFormats = new[] { "~/Areas/{2}/Views/{1}/{0}.cshtml", "~/Areas/{2}/Views/Shared/{0}.cshtml" };
            AreaMasterLocationFormats = AreaViewLocationFormats;
            AreaPartialViewLocationFormats = AreaViewLocationFormats;
            ViewLocationFormats = new[] { "~/Views/{1}/{0}.cshtml", "~/Views/Shared/{0}.cshtml" };
            MasterLocationFormats = ViewLocationFormats;
            PartialViewLocationFormats = ViewLocationFormats;
            FileExtensions = new[] { "cshtml" };
        }

        public bool Exists(string virtualPath) => _mappings.ContainsKey(virtualPath);

        public object CreateInstance(string virtualPath) => _mappings.TryGetValue(virtualPath, out var type) ? Activator.CreateInstance(type) : null;

        protected override bool FileExists(ControllerContext controllerContext, string virtualPath) => Exists(virtualPath);

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
            => new PrecompiledMvcView(partialPath, null, _mappings[partialPath], false);

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
            => new PrecompiledMvcView(viewPath, masterPath, _mappings[viewPath], true);

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
