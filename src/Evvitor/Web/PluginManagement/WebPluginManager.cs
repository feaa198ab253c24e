/*
 * Keeps one shared registry of web plugins, together with the JavaScript and CSS text embedded in
 * their assemblies, and builds menus from menu items supplied by the service locator.
 * RegisterFrameworkPlugins passes a fixed set of plugin types to the framework PluginManager.
 * RegisterPlugin adds each web-capable plugin under its name and reads its assembly's .js and .css
 * resources into two lists, which GetJavaFiles and GetCssFiles return. GetMenuItems builds a set
 * of filter tags from the route, the signed-in principal and the storage, keeps the menu items
 * whose rules match, and removes redundant separators. All of this is reached through the lazily
 * created Current instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Web.Interfaces;
using System.Reflection;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Plugin.AmlSerialization;
using DorlaNia.Common.AmlSerialization;
using Evvitor.Plugin.BpmnSerialization;
using Evvitor.Plugin.GarleTo.StorageExporterImporter;
using Evvitor.Plugin.LorsaLin;
using Evvitor.Plugin.EntityFilter;
using Evvitor.Plugin.XlsSerialization;
using Evvitor.Plugin.GarleTo.SelectionExporterImporter;
using Evvitor.Plugin.Document.Importer;
using Evvitor.Plugin.XmlSerialization;
using Evvitor.Plugin.BpmlSerialization;
using Evvitor.Plugin.Document;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Plugin.DatabaseStorage;
using Evvitor.Web.Plugin.Base;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using System.Collections.Concurrent;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using System.IO;
using Yahoo.Yui.Compressor;

namespace Evvitor.Web.PluginManagement
{
    public sealed class WebPluginManager
    {
        /// <summary>
        /// Pairs of manifest resource name and full CSS text, appended assembly by assembly in
        /// resource-name order.
        /// </summary>
        private readonly List<Tuple<string, string>> _cssFiles;
        /// <summary>
        /// Pairs of manifest resource name and full text for the .js resources, filled the same way
        /// as the CSS list.
        /// </summary>
        private readonly List<Tuple<string, string>> _javaFiles;

        /// <summary>
        /// Private, so instances come only from Current; both lists and the plugin map start empty.
        /// </summary>
        private WebPluginManager()
        {
            _cssFiles = new List<Tuple<string, string>>();
            _javaFiles = new List<Tuple<string, string>>();
            Plugins = new Dictionary<string, IWebPlugin>();
        }

        /// <summary>
        /// Creates the manager on first access and returns that same instance on every later
        /// access.
        /// </summary>
        public static WebPluginManager Current => _current ?? (_current = new WebPluginManager());

        /// <summary>
        /// Static, and does not itself touch this manager's Plugins map; it only hands importer,
        /// exporter, storage and base plugin types to the framework PluginManager.
        /// </summary>
        public static void RegisterFrameworkPlugins()
        {
            PluginManager.RegisterPlugin(typeof(AmlConvertingImporter));
            PluginManager.RegisterPlugin(typeof(AmlImporter));
            PluginManager.RegisterPlugin(typeof(BpmnImporter));
            PluginManager.RegisterPlugin(typeof(DatabaseStorageImporter));
            PluginManager.RegisterPlugin(typeof(DistributionImporter));
            PluginManager.RegisterPlugin(typeof(EntityFilter));
            PluginManager.RegisterPlugin(typeof(PlainXlsImporter));
            PluginManager.RegisterPlugin(typeof(SelectionImporter));
            PluginManager.RegisterPlugin(typeof(EvvitorDocumentImporter));
            PluginManager.RegisterPlugin(typeof(XlsImporter));
            PluginManager.RegisterPlugin(typeof(XmlImporter));
            PluginManager.RegisterPlugin(typeof(BpmlExporter));
            PluginManager.RegisterPlugin(typeof(DatabaseStorageExporter));
            PluginManager.RegisterPlugin(typeof(DistributionExporter));
            PluginManager.RegisterPlugin(typeof(SelectionExporter));
            PluginManager.RegisterPlugin(typeof(EvvitorDocumentExporter));
            PluginManager.RegisterPlugin(typeof(XlsExporter));
            PluginManager.RegisterPlugin(typeof(XmlExporter));
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(SqlServerStorageProvider));
            PluginManager.RegisterPlugin(typeof(BasePlugin));
        }


        public void FinalizeRegistration(Assembly mainAssembly)
        {
        }
        /// <summary>
        /// Returns the collected CSS pairs through CheckNull; the list only grows as resource
        /// assemblies are registered.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetCssFiles()
        {
            return _cssFiles.CheckNull();
        }

        public IEnumerable<Tuple<string, string>> GetJavaFiles()
        {
            return _javaFiles.CheckNull();
        }

        /// <summary>
        /// Returns the menu items for one location, filtered by the request's tags, the model type
        /// and the user's roles, in Order sequence; every tag comparison ignores case.
        /// </summary>
        public IEnumerable<IMenuItem> GetMenuItems(ControllerContext context, MenuItemLocations location, Type modelType = null,
            IEnumerable<string> filterTags = null)
        {
            try
            {
                // Copy parameter filterTags into a new HashSet<string> and remove the "IsAuthenticated" tag as it is handled differently
                var filters = new HashSet<string>(filterTags ?? Enumerable.Empty<string>(),StringComparer.InvariantCultureIgnoreCase);
                // A caller-supplied IsAuthenticated tag is dropped so that only a real principal,
                // checked below, can add it.
                if (filters.Contains("IsAuthenticated"))
                    filters.Remove("IsAuthenticated");   

                // Add filter-tags for the current request
                // e.g. "Backend" and "Packages" for an URL like "/Backend/Packages/Index"
                if (context != null)
                {
                    // Add "Area"
                    if (context.RouteData.DataTokens.ContainsKey("area"))
                        filters.Add(string.Format("{0}", context.RouteData.DataTokens["area"]));

                    // Add any route-parts which are set
                    foreach (var v in from v in context.RequestContext.RouteData.Values let valueString = string.Format("{0}", v.Value) where !string.IsNullOrWhiteSpace(valueString) select valueString)
                    {
                        if (!filters.Contains(v))
                            filters.Add(v);
                    }
                }

                // Check for user-authentication
                var user = (context != null && context.HttpContext != null && context.HttpContext.User != null && context.HttpContext.User is IEvvitorPrincipal ? context.HttpContext.User as IEvvitorPrincipal : null);
                // Only an IEvvitorPrincipal counts as signed in; any other principal leaves user
                // null, which also hides every item that has Roles.
                if (user != null)
                    filters.Add("IsAuthenticated");

                // Check if the current storage needs explicit saving
                if (StorageUtility.NeedsExplicitSaving(WebApplication.Current.StorageContext.Storage) && !filters.Contains("NeedsExplicitSaving"))
                    filters.Add("NeedsExplicitSaving");

                // For each Id only the item with the lowest Sequence survives, so a
                // higher-Sequence item with the same Id is hidden.
                var services = ServiceLocator.Current.GetAllServices<IMenuItem>().GroupBy(m => m.Id).Select(g => g.OrderBy(m => m.Sequence).First()).Where(m =>
                {
                    // Every flag in location must be set on the item; with location Top|Side, an
                    // item marked only Top fails.
                    if ((m.Locations & location) == location)
                    {
                        // Passes when no model type is given, when the item lists no interfaces,
                        // or when any listed type is assignable from modelType.
                        if (modelType == null || m.DisplayOnlyForModelInterfaces == null || m.DisplayOnlyForModelInterfaces.Find(t => t.IsAssignableFrom(modelType)) != null)
                        {
                            // Every tag on the item must be in the request's filters; an item
                            // tagged Backend and Packages needs both.
                            if (m.FilterTags == null || filters.IsSupersetOf(m.FilterTags))
                            {
                                // A non-null Roles list needs a signed-in user in at least one of
                                // those roles, so an empty list hides the item.
                                if (m.Roles != null)
                                    return user != null && m.Roles.Any(r => user.IsInRole(r));
                                return true;
                            }
                        }
                    }
                    return false;
                }).OrderBy(m => m.Order);

                var result = new List<IMenuItem>();
                // Starting as true drops leading separators, and runs of separators collapse to
                // one: Sep, A, Sep, Sep, B gives A, Sep, B, while a trailing separator stays.
                var addedDivider = true;
                foreach (var item in services)
                {
                    if (!addedDivider || item.Type != MenuItemType.Separator)
                        result.Add(item);
                    addedDivider = item.Type == MenuItemType.Separator;
                }
                return result;
            }
            catch
            {
                // The filter query is lazy and runs in the loop above, so failures from the
                // service locator, the storage or item properties all end here as an empty menu.
                return Enumerable.Empty<IMenuItem>();
            }
        }

        /// <summary>
        /// Scans the map for an exact, case-sensitive name match and returns null when no plugin
        /// has that name.
        /// </summary>
        public IWebPlugin GetPlugin(string name)
        {
            return Plugins.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>
        /// A lazy projection over the live map, so plugins registered later still show up when it
        /// is enumerated.
        /// </summary>
        public IEnumerable<IWebPlugin> GetPlugins()
        {
            return Plugins.Select(m => m.Value);
        }

        public void RegisterPlugin(Evvitor.Base.Framework.FrameworkServices.Plugins.Plugin plugin)
        {
            // A name already in the map is skipped entirely, so neither the instance nor its
            // resources are added twice.
            if (!Plugins.ContainsKey(plugin.Name))
            {
                // if plugin type is of web we need the web part . otherwise, there is an error which we currently cannot catch
                if (!plugin.IsWebPlugin) return;
                var instance = plugin.GetInstance();
                // The instance is cast to IWebPlugin, so an instance that does not implement it
                // throws here and nothing is stored.
                Plugins.Add(plugin.Name, (IWebPlugin)instance);

                // Look at the plugins main-assembly for any additional resource-files
                RegisterResourceFiles(instance.GetType().Assembly);
            }
        }

        /// <summary>
        /// Plugin instances keyed by plugin name; RegisterPlugin is the only code here that adds to
        /// it.
        /// </summary>
        public Dictionary<string, IWebPlugin> Plugins { get; }

        private static WebPluginManager _current;

        /// <summary>
        /// A null assembly is ignored; otherwise all .js resources are read first and then all .css
        /// ones, the extension matched without regard to case and each group sorted by resource
        /// name.
        /// </summary>
        public void RegisterResourceFiles(Assembly a)
        {
            if (a != null)
            {
                foreach (var f in a.GetManifestResourceNames().Where(r => Path.GetExtension(r).Equals(".js", StringComparison.InvariantCultureIgnoreCase)).OrderBy(f => f))
                {
                    using (var sr = new StreamReader(a.GetManifestResourceStream(f)))
                    {
                        // The whole resource is read into memory as text; Item1 is the resource
                        // name and Item2 is its content.
                        _javaFiles.Add(new Tuple<string, string>(f, sr.ReadToEnd()));
                    }
                }
                foreach (var f in a.GetManifestResourceNames().Where(r => Path.GetExtension(r).Equals(".css", StringComparison.InvariantCultureIgnoreCase)).OrderBy(f => f))
                {
                    using (var sr = new StreamReader(a.GetManifestResourceStream(f)))
                    {
                        _cssFiles.Add(new Tuple<string, string>(f, sr.ReadToEnd()));
                    }
                }
            }
        }
    }
}
