/*
 * Runs the configured service hooks for an event on an element. RunServiceHooks checks its
 * preconditions and pairs registered hook services with the hook metadata whose type matches
 * theirs. It then keeps the pairs whose filter entity tree and optional caller filter pass, and
 * runs them either at once or on a new thread after the open transaction commits.
 * TryRunServiceHooks is the entry point from an EntityProxy: it resolves the context, current user
 * and proxy before delegating. SerializeToJson builds a hook payload in one of three formats.
 * Exceptions thrown by hooks are logged and never reach the caller.
 */
using Newtonsoft.Json;
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.PowerPlatformApi;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Hooks
{
    public static class ServiceHookUtility
    {

        /// <summary>
        /// Returns without running anything when the proxy or its element type is missing or the
        /// event type is blank. It also returns early when the primary entity is an item other than
        /// an object or connection, hooks are disabled in storage, no hook services exist, or the
        /// context has no ServiceHooks facet.
        /// </summary>
        public static void RunServiceHooks(this IContext context, IUser user, ProxyBase proxy, string eventType, bool sync, Func<IServiceHook, HookMetaData, bool> filter = null)
        {
            if (proxy?.ElementType == null || string.IsNullOrWhiteSpace(eventType))
            {
                return;
            }

            // global filter: only run on objects and connections
            var entity = proxy.PrimaryEntity as IItem;
            // A primary entity that is not an IItem gives a null entity here and passes this
            // check.
            if (entity != null && !entity.Kind.In(ItemKind.OBJ, ItemKind.CXN))
            {
                return;
            }

            if (context.Storage.HooksDisabled)
            {
                return;
            }


            var serviceHooks = HookMetaData.HookServices;

            if (serviceHooks.IsEmpty())
            {
                return;
            }

            // Metadata for this proxy and event is grouped by configuration type; a null type
            // becomes the empty-string key because ToDictionary rejects null keys.
            var serviceHookEntities = HookMetaData.Get(proxy, eventType).GroupBy(h => h.Type ?? string.Empty).ToDictionary(g => g.Key, g => g.ToList());

            if (!context.Rules.Facets.TryGetValue("ServiceHooks", out var serviceFacet))
            {
                return;
            }

            // The token acts as Editor for the given user, or for the storage system user when
            // none is given, made privileged, through the TreeList view of the ServiceHooks facet.
            // Filter and TryGetProxies read the child filter entities through this view's data
            // source.
            var token = ContextToken.CreateContextToken(serviceFacet, context, Role.Editor, (user ?? context.Storage.GetSystemUser()).AsPrivileged(), serviceFacet.Type.FacetViews["TreeList"]);

            // Each service is paired with every metadata entry of its ConfigurationEntityType. A
            // service with no matching entries contributes nothing, and two services sharing a
            // type each get their own pair.
            var services = serviceHooks.Where(s => serviceHookEntities.ContainsKey(s.ConfigurationEntityType)).SelectMany(s => serviceHookEntities[s.ConfigurationEntityType].Select(h => new ServiceHookContainer { Service = s, MetaData = h }));

            // Both the metadata item's filter tree and the caller's filter must pass; a null
            // caller filter counts as passing.
            services = services.Where(h => Filter(token, proxy, h.MetaData.Item) && (filter?.Invoke(h.Service, h.MetaData) ?? true));
                          

            // Materialising here evaluates the deferred query and the filters on the calling
            // thread, so the background callback only receives the finished list.
            var proxies = services.ToList();

            if (proxies.IsEmpty())
            {
                return;
            }

            if (!sync)
            {
                // If the transaction was not committed, the callback returns false and no hook
                // runs. Otherwise it registers fixed user and context services, built from the
                // triggering user, the context and the token's role, before running the hooks on
                // that thread.
                ThreadManager.RunInNewThreadAfterOpenTransactionIsFinished(context, isCommited =>
                {
                    if (!isCommited)
                    {
                        return false;
                    }

                    ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user?.Name, user));
                    ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => token.Role));

                    RunServiceHooksOfList(context, proxy, proxies);

                    return true;
                }, false);

                return;
            }

            RunServiceHooksOfList(context, proxy, proxies);
        }

        /// <summary>
        /// The payload shape is chosen by ATX_DATA_FORMAT on the hook configuration, defaulting to
        /// legacy, and the matching version label is reported through dataVersion. An unknown
        /// format returns null and leaves dataVersion empty.
        /// </summary>
        public static string SerializeToJson(ContextToken token, ProxyBase proxy, IEntity configurationEntity, out string dataVersion)
        {
            dataVersion = string.Empty;
            var addCreationId = configurationEntity.GetAttributeValue("ATX_HOOK_ADD_CREATION_ID", false);
            var addState = configurationEntity.GetAttributeValue("ATX_HOOK_ADD_STATE", false);
            var includeRootPath = configurationEntity.GetAttributeValue("ATX_HOOK_INCLUDE_ROOT_PATH", false);
            var resolveChildren = configurationEntity.GetAttributeValue("application/x-attribute.webhook-expand-children", false);
            var resolveContent = configurationEntity.GetAttributeValue("application/x-attribute.webhook-expand-content", false);
            var resolveRelated = configurationEntity.GetAttributeValue("application/x-attribute.webhook-expand-related", false);
            // The legacy serializer receives an empty set, rather than null, only when related
            // expansion is requested.
            var expand = resolveRelated ? new HashSet<string>() : null;
            var includeIsRootNodeProperty = configurationEntity.GetAttributeValue("application/x-attribute.webhook-include-is-root-node", false);
            var dataFormat = configurationEntity.GetAttributeValue("ATX_DATA_FORMAT", "AVTX_DATA_FORMAT_LEGACY");

            switch (dataFormat)
            {
                case "AVTX_DATA_FORMAT_LEGACY":
                    dataVersion = "legacy";
                    // Legacy is the only format that honours the creation id, state, children,
                    // content and root-node flags individually.
                    return ProxyBaseSerializationUtility.JsonFromProxies(token, proxy.YieldThis(), expand, null, addCreationId, addState, includeRootPath, resolveChildren, resolveContent, includeIsRootNodeProperty);
                case "AVTX_DATA_FORMAT_V1":
                    {
                        dataVersion = "v1/data";
                        // V1 always resolves attributes, related items, children and content.
                        // Related expansion only decides whether Expand holds "_all" or is empty,
                        // and only the root path flag is taken from the configuration as is.
                        var settings = new ElementSettings { ResolveAttributes = true, ResolveRelated = true, ResolveChildren = true, ResolveContent = true, IncludeRootPath = includeRootPath, Expand = resolveRelated ? new HashSet<string> { "_all" } : new HashSet<string>() };
                        var element = Element.FromProxy(token, proxy, settings);
                        var e = new ModelCollection<Element>();
                        e.Values.Add(element);
                        return JsonConvert.SerializeObject(e, DefaultJsonSerializerSettings.Instance);
                    }
                case "AVTX_DATA_FORMAT_POWERPLATFORM":
                    dataVersion = "v1/powerplatform";
                    // The PowerPlatform shape ignores every expansion flag read above.
                    var powerPlatformElement = new PowerPlatformElement(token, proxy, false);
                    return JsonConvert.SerializeObject(powerPlatformElement, DefaultJsonSerializerSettings.Instance);
            }

            return null;
        }

        /// <summary>
        /// Returns false when nothing was attempted: a null entity, hooks disabled, a blank event,
        /// no ServiceHooks facet, no current user, no proxy, or an element or version container
        /// item. True only means RunServiceHooks was called, which may still run no hooks.
        /// </summary>
        public static bool TryRunServiceHooks(this EntityProxy entity, string eventType, bool sync = false, Func<IServiceHook, HookMetaData, bool> filter = null)
        {
            if (entity == null)
            {
                return false;
            }

            if (entity.Storage.HooksDisabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(eventType))
            {
                return false;
            }

            var context = entity.Storage.Context;

            // The null-conditional chain yields null when the context or its rules are missing, so
            // comparing with true rejects both null and false.
            var serviceHooks = context?.Rules?.Facets.ContainsKey("ServiceHooks");
            if (serviceHooks != true)
            {
                return false;
            }

            var user = entity.Storage.CurrentUserEntity;
            if (user == null)
            {
                return false;
            }

            var proxy = ProxyBase.GetByPrimaryEntity(context, entity);
            if (proxy == null)
            {
                return false;
            }

            var item = proxy.PrimaryEntity as IItem;
            if (item != null && item.Kind.In(ItemKind.ElementContainer, ItemKind.VersionContainer))
            {
                return false;
            }

            RunServiceHooks(context, user, proxy, eventType, sync, filter);

            return true;
        }


        /// <summary>
        /// Compares the proxy's primary-entity attribute named by ATX_VALID_FOR_ATTRIBUTE_TYPE with
        /// the value stored on the filter entity. OR recurses into the child entities returned by
        /// the token's data source and passes if any child passes. Every other type is treated as
        /// AND and needs all children to pass. A node whose children cannot be read or are empty
        /// passes, so a hook item without filter children passes the filter.
        /// </summary>
        private static bool Filter(ContextToken token, ProxyBase proxy, IEntity entity)
        {
            var attribute = entity.GetAttributeValue<string>("ATX_VALID_FOR_ATTRIBUTE_TYPE", System.Globalization.CultureInfo.InvariantCulture);

            switch (entity.Type)
            {
                case "OTX_HOOKS_FILTER_ATTRIBUTE_BOOL":
                    // Bool and integer filters compare the typed values read with the invariant
                    // culture, while text uses the context's default data culture.
                    return entity.GetAttributeValue<bool>("ATX_HOOK_BOOL", System.Globalization.CultureInfo.InvariantCulture).Equals(proxy.PrimaryEntity.GetAttributeValue<bool>(attribute, System.Globalization.CultureInfo.InvariantCulture));
                case "OTX_HOOKS_FILTER_ATTRIBUTE_SINGLELINETEXT":
                    var filterText = entity.GetAttributeValue<string>("ATX_HOOK_SINGLELINETEXT", token.Context.DefaultDataCulture);
                    // An unset text filter matches only a null or empty target value; otherwise
                    // the comparison is exact and case-sensitive.
                    if (filterText == null)
                    {
                        return string.IsNullOrEmpty(proxy.PrimaryEntity.GetAttributeValue<string>(attribute, token.Context.DefaultDataCulture));
                    }
                    return filterText.Equals(proxy.PrimaryEntity.GetAttributeValue<string>(attribute, token.Context.DefaultDataCulture));
                case "OTX_HOOKS_FILTER_ATTRIBUTE_INTEGER":
                    return entity.GetAttributeValue<int>("ATX_HOOK_INTEGER", System.Globalization.CultureInfo.InvariantCulture).Equals(proxy.PrimaryEntity.GetAttributeValue<int>(attribute, System.Globalization.CultureInfo.InvariantCulture));
                case "OTX_HOOKS_FILTER_OR":
                    if (TryGetProxies(token, ProxyBase.Get(token.Context, entity), out var prox))
                    {
                        return prox.Any(p => Filter(token, proxy, p.PrimaryEntity));
                    }
                    break;
                default:
                    // And
                    if (TryGetProxies(token, ProxyBase.Get(token.Context, entity), out var proxi))
                    {
                        return proxi.All(p => Filter(token, proxy, p.PrimaryEntity));
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// A single hook runs on the current thread, while several run through
        /// ThreadManager.RunParallel. In both paths a hook's exception is logged and swallowed, so
        /// it neither stops the other hooks nor reaches the caller. The boolean result of Run is
        /// discarded.
        /// </summary>
        private static void RunServiceHooksOfList(IContext context, ProxyBase proxy, List<ServiceHookContainer> serviceHooks)
        {
            if (serviceHooks.IsEmpty())
            {
                return;
            }

            if (serviceHooks.One())
            {
                var serviceHook = serviceHooks.First();
                try
                {
                    serviceHook.Service.Run(context, proxy, serviceHook.MetaData.Item);
                }
                catch (Exception e)
                {
                    e.LogException();
                }
                return;
            }

            ThreadManager.RunParallel(serviceHooks, serviceHook =>
            {
                try
                {
                    serviceHook.Service.Run(context, proxy, serviceHook.MetaData.Item);
                }
                catch (Exception e)
                {
                    e.LogException();
                }
            });
        }

        /// <summary>
        /// False covers both a token without facet view or data source and a data source that
        /// returns no proxies; Filter treats both as having no children.
        /// </summary>
        private static bool TryGetProxies(ContextToken token, ProxyBase proxy, out IEnumerable<ProxyBase> proxies)
        {
            if (token == null || token.FacetView == null || token.FacetView.DataSource == null)
            {
                proxies = null;
                return false;
            }
            proxies = token.FacetView.DataSource.GetProxies(token, proxy);
            return proxies.IsNotEmpty();
        }

        /// <summary>
        /// Holds one hook service with the metadata entry whose item carries that hook's
        /// configuration.
        /// </summary>
        private class ServiceHookContainer
        {
            public HookMetaData MetaData { get; set; }
            public IServiceHook Service { get; set; }
        }
    }
}
