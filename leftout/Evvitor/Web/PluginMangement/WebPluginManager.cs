/*
 * Keeps one process-wide registry of web plugins, together with the JavaScript and CSS text
 * embedded in their assemblies, and selects the menu items a request may show. RegisterPlugin adds
 * a plugin once per name and loads the .js and .css resources of its assembly. GetJavaFiles and
 * GetCssFiles hand those resources to the client bundling code. GetMenuItems builds a set of
 * filter tags from the request and checks every IMenuItem service against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Web.Interfaces;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Base.Framework.Services;
using System.Collections.Concurrent;
using Evvitor.Base.Framework.Services.ContextService;

// ReSharper disable once CheckNamespace
namespace Evvitor.Web.PluginMangement
{
    public class WebPluginManager
    {
        private static WebPluginManager _current;

        private WebPluginManager()
        {
            this.ResetPlugins();
        }

        public Dictionary<string, IWebPlugin> Plugins { get; private set; }

        public static WebPluginManager Current
        {
            // The instance is created on first access, and its constructor starts with empty
            // collections.
            get { return _current ?? (_current = new WebPluginManager()); }
        }

        public void FinalizeRegistration(Assembly mainAssembly)
        {
        }

        private List<Tuple<string, string>> cssFiles;

        public IEnumerable<Tuple<string, string>> GetCssFiles()
        {
            // The Select projection returns a lazy view, not the list itself, so each enumeration
            // reflects the list as it stands at that moment.
            return cssFiles.CheckNull().Select(f => f);
        }

        private List<Tuple<string, string>> javaFiles;

        public IEnumerable<Tuple<string, string>> GetJavaFiles()
        {
            return javaFiles.CheckNull().Select(f => f);
        }

        /// <summary>
        /// Returns the menu items for one location, ordered by Order. Any exception, including one
        /// from the storage check, yields an empty sequence.
        /// </summary>
        public IEnumerable<IMenuItem> GetMenuItems(ControllerContext context, MenuItemLocations location, Type modelType = null, IEnumerable<string> filterTags = null)
        {
            try
            {
                // Tags compare case-insensitively. The caller's tags are joined by the route area
                // and every non-blank route value.
                HashSet<string> filters = new HashSet<string>(filterTags ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
                // A caller-supplied IsAuthenticated tag is discarded, so it is only present when
                // the request user is an IEvvitorPrincipal.
                if (filters.Contains("IsAuthenticated"))
                {
                    filters.Remove("IsAuthenticated");
                }

                if (context != null)
                {
                    if (context.RouteData.DataTokens.ContainsKey("area"))
                    {
                        filters.Add(string.Format("{0}", context.RouteData.DataTokens["area"]));
                    }
                    foreach (var routeValue in context.RequestContext.RouteData.Values.Select(v => string.Format("{0}", v.Value)).Where(v => !string.IsNullOrWhiteSpace(v)))
                    {
                        if (!filters.Contains(routeValue))
                        {
                            filters.Add(routeValue);
                        }
                    }
                }

                IEvvitorPrincipal user = (context != null && context.HttpContext != null && context.HttpContext.User != null) ? context.HttpContext.User as IEvvitorPrincipal : null;
                if (user != null)
                {
                    filters.Add("IsAuthenticated");
                }

                if (StorageUtility.NeedsExplicitSaving(WebApplication.Current.StorageContext.Storage) && !filters.Contains("NeedsExplicitSaving"))
                {
                    filters.Add("NeedsExplicitSaving");
                }

                // Items that share an Id collapse to the one with the lowest Sequence. An item
                // stays only if it carries every flag in location and has all its FilterTags in
                // the set. When an item lists model types and modelType is given, modelType must
                // be assignable to one of them. When it lists roles, the user must be an
                // IEvvitorPrincipal in at least one of them, so an empty role list hides the item.
                IEnumerable<IMenuItem> allMenuItems = ServiceLocator.Current.GetAllServices<IMenuItem>().GroupBy(m => m.Id).Select(g => g.OrderBy(m => m.Sequence).First()).Where(m =>
                    (m.Locations & location) == location &&
                    (modelType == null || m.DisplayOnlyForModelInterfaces == null || m.DisplayOnlyForModelInterfaces.Find(t =>
                                                      t.IsAssignableFrom(modelType)) != null) &&
                    (m.FilterTags == null || filters.IsSupersetOf(m.FilterTags)) &&
                    (m.Roles == null || (user != null &&
                    m.Roles.Where(r => user.IsInRole(r)).Count() > 0))).OrderBy(m => m.Order);

                List<IMenuItem> result = new List<IMenuItem>();
                // An alias item is kept only directly after a non-alias item. Starting with true
                // drops a leading alias, and in a run of aliases only the first one survives. For
                // X, A, B where A and B are aliases, the result is X, A.
                bool isAlias = true;
                foreach (var item in allMenuItems)
                {
                    if (!isAlias || (item.Type & MenuItemType.Alias) != MenuItemType.Alias)
                    {
                        result.Add(item);
                    }
                    isAlias = ((item.Type & MenuItemType.Alias) == MenuItemType.Alias);
                }

                return result;
            }
            catch
            {
                return Enumerable.Empty<IMenuItem>();
            }
        }

        public IWebPlugin GetPlugin(string name)
        {
            // Matches the name exactly and case-sensitively, and returns null when no plugin has
            // that name.
            return Plugins.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
        }

        public IEnumerable<IWebPlugin> GetPlugins()
        {
            return Plugins.Select(m => m.Value);
        }

        /// <summary>
        /// Names already registered and plugins that are not web plugins are ignored. The instance
        /// must implement IWebPlugin or the cast throws, and then its assembly's resources are
        /// loaded.
        /// </summary>
        public void RegisterPlugin(Plugin plugin)
        {
            if (!Plugins.ContainsKey(plugin.Name))
            {
                if (plugin.IsWebPlugin)
                {
                    IPlugin instance = plugin.GetInstance();
                    Plugins.Add(plugin.Name, (IWebPlugin)instance);
                    RegisterResourceFiles(instance.GetType().Assembly);
                }
            }
        }

        /// <summary>
        /// Reads each embedded .js resource and then each .css resource as text. Resources are
        /// matched by extension in any case and sorted by name, and each is appended with its
        /// resource name. Loading the same assembly again appends its files again.
        /// </summary>
        public void RegisterResourceFiles(Assembly a)
        {
            if (a != null)
            {
                foreach (var fileName in a.GetManifestResourceNames().Where(r => Path.GetExtension(r).Equals(".js", StringComparison.InvariantCultureIgnoreCase)).OrderBy(f => f))
                {
                    using (var stream = new StreamReader(a.GetManifestResourceStream(fileName)))
                    {
                        javaFiles.Add(new Tuple<string, string>(fileName, stream.ReadToEnd()));
                    }
                }

                foreach (var fileName in a.GetManifestResourceNames().Where(r => Path.GetExtension(r).Equals(".css", StringComparison.InvariantCultureIgnoreCase)).OrderBy(f => f))
                {
                    using (var stream = new StreamReader(a.GetManifestResourceStream(fileName)))
                    {
                        cssFiles.Add(new Tuple<string, string>(fileName, stream.ReadToEnd()));
                    }
                }
            }
        }

        /// <summary>
        /// Only the constructor calls this; the lists it creates are the ones read by GetCssFiles
        /// and GetJavaFiles.
        /// </summary>
        private void ResetPlugins()
        {
            this.Plugins = new Dictionary<string, IWebPlugin>();
            cssFiles = new List<Tuple<string, string>>();
            javaFiles = new List<Tuple<string, string>>();
        }
    }
}
