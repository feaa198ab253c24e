/*
 * Serves the application's menus to the web client: rendered views for header, footer and
 * navigation, JSON item lists for the sidebar and toolbar, navigation thumbnails, and two POST
 * actions that work on a facet view selection. Every menu list is built the same way: plug-in
 * items from WebPluginManager are joined with items from the context's navigation configuration,
 * and both are narrowed by a filter set made from the request's filters. The JSON actions report
 * their outcome through an OperationResult type, and answer missing input with an Error result
 * serialized for the Viewer role.
 */
namespace Evvitor.Web.Controllers {
    using global::Evvitor.Base.Framework;
    using global::Evvitor.Base.Framework.BusinessObjects;
    using global::Evvitor.Base.Framework.Services;
    using global::Evvitor.Base.Framework.Services.ContextService;
    using global::Evvitor.Base.Framework.Services.Hooks;
    using global::Evvitor.Base.Framework.Utilities;
    using global::Evvitor.Web.Helpers;
    using global::Evvitor.Web.Interfaces;
    using global::Evvitor.Web.Interfaces.Filters;
    using global::Evvitor.Base.WebUtilities;
    using global::Evvitor.Base.WebUtilities.Security;
    using global::Evvitor.Web.PluginManagement;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.UI;
    using global::Evvitor.Base.Framework.FrameworkServices.Services;
    using global::Evvitor.Base.Framework.FrameworkServices.Utilities;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using global::Evvitor.Web.Models.Menu;
    using Item = global::Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation.Item;

    /// <summary>
    /// Read-only session state lets concurrent menu requests from one session run without taking
    /// the exclusive session lock.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class MenuController : Controller {
        /// <summary>
        /// Footer, Header and Navigation differ only in the location they hand to MenuView. Footer
        /// has no case in MenuView's switch, so its navigation items are looked up with the default
        /// MenuItemLocation.
        /// </summary>
        [CheckCurrentContext]
        public ActionResult Footer(IContext context, string data)
            => this.MenuView(context, data, MenuItemLocations.Footer);

        [CheckCurrentContext]
        public ActionResult Header(IContext context, string data)
            => this.MenuView(context, data, MenuItemLocations.Header);

        /// <summary>
        /// The image is cached for a day (86400 s) on server and client, keyed by id, render and
        /// compilationId. compilationId is never read in the body, so its only effect is on the
        /// cache key.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 86400, VaryByParam = "id;render;compilationId", Location = OutputCacheLocation.ServerAndClient)]
        [CheckCurrentContext]
        public FileResult Icon(string id, string render, string compilationId, IContext validatedContext) {
            byte[] thumbnail = null;
            // The lambda gives the theme a way to get the bytes from navigation configuration. It
            // also assigns thumbnail, but the value sent is whatever GetFile returns.
            thumbnail = validatedContext.Theme.GetFile(
                id,
                () => {
                    // For id "home" and render "small" the identifier is "home.small"; a blank or
                    // whitespace render uses the id alone.
                    string identifier = string.IsNullOrWhiteSpace(render) ?
                        id :
                        $"{id}.{render}";
                    if (!validatedContext.Navigation.TryGetThumbnail(
                        identifier,
                        out thumbnail
                    )) {
                        // A missing thumbnail throws instead of yielding null, so the request
                        // fails rather than sending an empty image.
                        throw new InvalidOperationException($"No navigation member with the compound identifier {identifier} was found in navigation configuration.");
                    }
                    return thumbnail;
                }
            );
            // The content type is always image/png, whatever bytes the theme returned.
            return new FileContentResult(thumbnail, "image/png");
        }

        [CheckCurrentContext]
        public ActionResult Navigation(IContext context, string data)
            => this.MenuView(context, data, MenuItemLocations.Navigation);

        /// <summary>
        /// Creates and stores a dialog entity from the token's context and may link it to an
        /// existing entity through a relation. It then returns a selection of that entity together
        /// with the requested action name.
        /// </summary>
        [HttpPost]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult PrepareActionExecution(
            ContextToken token,
            string actionImplementation,
            string relatedId = null,
            string relationName = null,
            string groupKey = null
        ) {
            OperationResult result = new OperationResult();
            // Without a token nothing can be created, so an Error result is returned at once.
            if (token == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }
            // This first selection has no origin key. It only carries the token so that
            // EntityHelper can create the dialog entity.
            var entity = EntityHelper.CreateDialogEntity(
                new FacetViewSelection(
                    token,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null
                ),
                null
            );
            if (entity == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }
            // The entity is stored first; the selection built next refers to it by its OriginKey.
            token.Context.Storage.StoreWithDependencies(entity);
            var facetViewSelection = new FacetViewSelection(
                token,
                entity.OriginKey,
                null,
                null,
                null,
                null,
                null
            );

            // Linking happens only when relationName, groupKey and relatedId are all non-blank.
            // Otherwise the new entity is returned without a link.
            if (
                !string.IsNullOrWhiteSpace(relationName) &&
                !string.IsNullOrWhiteSpace(groupKey) &&
                !string.IsNullOrWhiteSpace(relatedId)
            ) {
                IEntity relatedEntity = facetViewSelection.Token.Context.Storage.LoadByOriginKey<IEntity>(relatedId);

                // By default the property is found directly by relation name on the data source.
                FacetViewProperty facetViewProperty = facetViewSelection.FacetView.DataSource.GetProperty(token, relationName);

                // When groupKey differs from relationName, the relation sits inside a group. The
                // property is then the group's property whose item key equals relationName, or
                // null if the group or property is absent.
                if (
                    !string.IsNullOrWhiteSpace(relationName) &&
                    !string.IsNullOrWhiteSpace(groupKey) &&
                    !relationName.Equals(groupKey)
                ) {
                    FacetViewGroup facetViewGroup = facetViewSelection.FacetView.DataSource.GetGroup(groupKey);
                    facetViewProperty = facetViewGroup?.Properties.FirstOrDefault(
                        (FacetViewProperty p) => p.GroupItem.Key.Equals(relationName)
                    );
                }

                // If the property's group item is not a RelatedContextBase, the null-conditional
                // skips Add. The call still reports success, only without a link.
                RelatedContextBase relatedContext = facetViewProperty?.GroupItem as RelatedContextBase;
                // Add runs under a privileged token derived from the caller's token, not under the
                // caller's own token.
                var tokenAsSystem = ContextToken.CreatePrivilegedContextToken(token);
                relatedContext?.Add(
                    tokenAsSystem,
                    facetViewSelection.FacetView.DataSource.GetProxy(facetViewSelection),
                    ProxyBase.Get(facetViewSelection.Token.Context, relatedEntity)
                );
            }

            // The client gets a single selection of the new entity and its own
            // actionImplementation back, inside a FacetViewRefresh result.
            var activatedButtonResult = new {
                selections = facetViewSelection.YieldThis(),
                actionImplementation
            };
            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.FacetViewRefresh), activatedButtonResult, token);
        }

        [HttpPost]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult RunHooksOnNavigation(string id, FacetViewSelection selection) {
            ProxyBase proxy;
            OperationResult result = new OperationResult();

            if (selection == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }

            IItem openedItem = selection.Token.Context.Storage.LoadByOriginKey<IItem>(id);
            if (openedItem == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }

            if (!selection.FacetView.DataSource.TryGetProxy(selection, out proxy)) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }

            // Hooks are keyed by ConfigurationEntityType, and ToDictionary throws if two services
            // share a type.
            Dictionary<string, IServiceHook> serviceHookServices = ServiceLocator.Current.GetAllServices<IServiceHook>().ToDictionary((IServiceHook s) => s.ConfigurationEntityType);
            if (serviceHookServices.IsEmpty()) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }

            // If the opened item's own type has a hook, only that item is processed. Otherwise its
            // connected items are gathered, with the set of hook types passed in. For example, an
            // item without a hook that is connected to two items of a hooked type yields those two
            // items.
            IEnumerable<IItem> serviceHookEntities = serviceHookServices.ContainsKey(openedItem.Type) ?
                openedItem.YieldThis() :
                openedItem.GetConnectedItems(serviceHookServices.Keys.ToHashSet(), null);

            // The user is captured here so the worker thread can register a FixedUserService for
            // it before any hook runs.
            IUser user = selection.Token.User;
            ThreadManager.RunInNewThread(
                () => {
                    ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user?.Name, user));
                    ThreadManager.RunParallel(
                        serviceHookEntities,
                        (IItem serviceHookEntity) => {
                            // Each hook's exception is logged and dropped, so one failing hook
                            // does not stop the others and the client never sees it.
                            try {
                                serviceHookServices[serviceHookEntity.Type].Run(selection.Token.Context, proxy, serviceHookEntity);
                            }
                            catch (Exception e) {
                                e.LogException();
                            }
                        },
                        null,
                        "RunHooksOnNavigation"
                    );
                },
                true,
                true,
                true,
                null,
                "RunHooksOnNavigation"
            );

            // The response reports no hook outcomes; it only asks the client to refresh.
            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.FacetViewRefresh), Role.Viewer);
        }

        /// <summary>
        /// Returns the menu items that a navigation item's SelectionItemFilter yields for the given
        /// selection.
        /// </summary>
        public ActionResult SelectionItemsFilter(string[] filter, string id, FacetViewSelection selection) {
            OperationResult result = new OperationResult();

            // Unlike the other actions, a missing selection gives a FacetViewRefresh result rather
            // than an Error.
            if (selection == null) {
                result.SetType(OperationResultType.FacetViewRefresh);
                return WebTypeDescriptorHelpers.SerializeToJson(result, Role.Viewer);
            }

            HashSet<string> filters = WebApplication.Current.StorageContext.GetFilters(this.ControllerContext.GetFilters(filter));

            // The id must name a navigation member that is an Item with a SelectionItemFilter. An
            // unknown id, another member type or a missing filter all end in the Error result
            // below.
            if (((ContextBase)WebApplication.Current.StorageContext).Navigation.AllMembers.TryGetValue(id, out var menuItem)) {
                Item item = menuItem as Item;
                if (item != null && item.SelectionItemFilter != null) {
                    IEnumerable<MenuItemModel> menuItemModels = item
                        .SelectionItemFilter
                        .Filter(item, selection)
                        .Select((Item i) => new MenuItemModel(this.ControllerContext, i, filters, WebApplication.Current.StorageContext));

                    result.SetType(OperationResultType.FacetViewRefresh);
                    // These items are serialized for the application's current role, not for the
                    // Viewer role.
                    return WebTypeDescriptorHelpers.SerializeToJson(result, menuItemModels, WebApplication.CurrentRole);
                }
            }

            result.SetType(OperationResultType.Error);
            return WebTypeDescriptorHelpers.SerializeToJson(result, Role.Viewer);
        }

        [CompressionAttribute]
        public ActionResult SidebarMenuData(string[] filter, string data) {
            OperationResult result = new OperationResult();
            // The role parsed from data decides how the item list is serialized.
            Role role = ApplicationUtility.ParseRole(data);
            HashSet<string> filters = WebApplication.Current.StorageContext.GetFilters(this.ControllerContext.GetFilters(filter));

            IEnumerable<MenuItemModel> pluginMenuItemModels = WebPluginManager
                .Current
                .GetMenuItems(this.ControllerContext, MenuItemLocations.SidebarMenu, null, filter)
                .Select((IMenuItem i) => new MenuItemModel(i));
            IEnumerable<MenuItemModel> navigationMenuItemModels = WebApplication
                .ContextService
                .Current
                .Navigation
                .GetMenuItems(MenuItemLocation.SidebarMenu, filters, WebApplication.ContextService.Current)
                .Select((Item i) => new MenuItemModel(this.ControllerContext, i, filters, WebApplication.Current.StorageContext));
            // Union places plug-in items ahead of navigation items in the result.
            IEnumerable<MenuItemModel> actions = pluginMenuItemModels.Union(navigationMenuItemModels).Distinct();

            result.SetType(OperationResultType.FacetViewRefresh);
            return WebTypeDescriptorHelpers.SerializeToJson(result, actions, role);
        }

        [CompressionAttribute]
        public ActionResult ToolbarData(FacetViewSelection selection, string[] filter) {
            OperationResult result = new OperationResult();

            IEnumerable<string> combinedFilters = filter.CheckNull();

            if (selection == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error).AppendFormat(global::Evvitor.Base.Resources.OpResult_NoElementSelected), Role.Viewer);
            }
            else {
                // Data sources mapped to editor mode add the "editor" filter, so that both plug-in
                // and navigation lookups include items filtered for the editor.
                if (selection.FacetView.DataSource.MapToEditorMode) {
                    combinedFilters = combinedFilters.Union("editor".YieldThis());
                }
            }
            HashSet<string> filters = WebApplication.Current.StorageContext.GetFilters(this.ControllerContext.GetFilters(combinedFilters));

            IEnumerable<MenuItemModel> pluginMenuItemModels = WebPluginManager
                .Current
                .GetMenuItems(this.ControllerContext, MenuItemLocations.Toolbar, null, combinedFilters)
                .Select((IMenuItem i) => new MenuItemModel(i));
            IEnumerable<MenuItemModel> navigationMenuItemModels = WebApplication
                .ContextService
                .Current
                .Navigation
                .GetMenuItems(MenuItemLocation.Toolbar, filters, WebApplication.ContextService.Current)
                .Select((Item i) => new MenuItemModel(this.ControllerContext, i, filters, WebApplication.Current.StorageContext));
            IEnumerable<MenuItemModel> actions = pluginMenuItemModels.Union(navigationMenuItemModels).Distinct();

            result.SetType(OperationResultType.FacetViewRefresh);
            // Items are serialized for the role carried by the selection's token.
            return WebTypeDescriptorHelpers.SerializeToJson(result, actions, selection.Token.Role);
        }

        /// <summary>
        /// Builds the MenuModel for a rendered menu view, using the parent action's view context,
        /// so it is meant to run as a child action.
        /// </summary>
        private ActionResult MenuView(IContext context, string roleString, MenuItemLocations locations) {
            Type modelType = null;
            // modelType stays null when the route has no "modelType" value or that value is not a
            // Type.
            if (this.Url.RequestContext.RouteData.Values.ContainsKey("modelType")) {
                modelType = this.Url.RequestContext.RouteData.Values["modelType"] as Type;
            }
            MenuItemLocation menuItemLocation = locations switch
            {
                MenuItemLocations.Navigation => MenuItemLocation.Navigation,
                MenuItemLocations.Header => MenuItemLocation.Header,
                MenuItemLocations.Toolbar => MenuItemLocation.Toolbar,
                MenuItemLocations.SidebarMenu => MenuItemLocation.SidebarMenu,
                _ => default(MenuItemLocation),
            };
            IEnumerable<IMenuItem> menuItems = WebPluginManager.Current.GetMenuItems(this.ControllerContext.ParentActionViewContext, locations, modelType, null);
            // The roleString is wrapped as a single request filter before the context turns the
            // filters into the final set.
            HashSet<string> menuItemFilter = context.GetFilters(this.ControllerContext.GetFilters(roleString.YieldThis<string>()));
            IEnumerable<Item> contextItems = context.Navigation.GetMenuItems(menuItemLocation, menuItemFilter, context);

            return View(
                new MenuModel(
                    this.ControllerContext.ParentActionViewContext,
                    menuItems,
                    MenuHelpers.GetCurrentUserRoles(this.HttpContext.User as IEvvitorPrincipal),
                    WebApplication.Current.StorageContext,
                    contextItems,
                    menuItemFilter
                )
            );
        }
    }
}
