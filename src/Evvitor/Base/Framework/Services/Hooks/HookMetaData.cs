namespace Evvitor.Base.Framework.Services.Hooks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;

    /// <summary>
    /// Defines an ETX_PT_ACTIONS or ETX_PT_WEBHOOKS item capable of invoking in a delayed fashion.
    /// </summary>

    public class HookMetaData : IDisplayName, IDescription
    {
        /// <summary>
        /// Holds hook configuration items per context, looked up by origin key. Instances keep only
        /// the origin key and reload the item on each property access.
        /// </summary>
        private readonly IAttributeType _descAttribute;

        // stash these here because we need them if the binding item gets deleted
        private readonly IAttributeType _nameAttribute;

        /// <summary>
        /// The cache is keyed first by context id and then by the hook's origin key. It is static,
        /// so it is shared by every instance and lives until Clear removes that context.
        /// </summary>
        private static ThreadsafeDictionary<string, ThreadsafeDictionary<string, HookMetaData>> _hooks = new ThreadsafeDictionary<string, ThreadsafeDictionary<string, HookMetaData>>();
        private string _itemOriginKey;

        private HookMetaData(IContext context, IItem item)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));

            _nameAttribute = context.Method.AttributeTypes["AT_NAME"];
            _descAttribute = context.Method.AttributeTypes["AT_DESC"];
            // Only the origin key is kept, so every property below performs a storage load; after
            // Delete it is null and the item-based properties return null or defaults.
            _itemOriginKey = item.OriginKey;
        }

        /// <summary>
        /// Gets the context within which this instance is valid.
        /// </summary>

        public IContext Context { get; }

        /// <summary>
        /// Gets the type of the span item.
        /// </summary>

        public string ElementType => Item?.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE");

        /// <summary>
        /// Gets a <see langword="bool"/> value indicating whether the hook is enabled.
        /// </summary>

        public bool Enabled => Item?.GetAttributeValue<bool>("ATX_HOOK_ENABLED") ?? false;

        /// <summary>
        /// Gets a string value defining the template event type id.
        /// </summary>

        public string EventType => Item?.GetAttributeValue<string>("ATX_HOOK_EVENT_TYPE");

        /// <summary>
        /// Gets a string value defining the facet name to limit hooks to.
        /// </summary>

        public string Facet => Item?.GetAttributeValue<string>("ATX_VALID_FOR_FACET");

        /// <summary>
        /// Gets the item key of the hook.
        /// </summary>

        public string Id => _itemOriginKey;

        /// <summary>
        /// Gets the item which stores the hook.
        /// </summary>

        public IItem Item => Context.Storage.LoadByOriginKey<IItem>(_itemOriginKey);

        /// <summary>
        /// Gets the label of the hook.
        /// </summary>

        public string Name => string.Format("{0}", Item?.GetAttributeValue(_nameAttribute));

        /// <summary>
        /// Gets the state of the span item.
        /// </summary>

        public string State => Item?.GetAttributeValue<string>("AT_STATE_1");

        /// <summary>
        /// Gets the entity type of the span item.
        /// </summary>

        public string Type => Item?.Type;

        /// <summary>
        /// Every registered IServiceHook is resolved on each access, and their type keys decide
        /// which items the cache loads.
        /// </summary>
        internal static IEnumerable<IServiceHook> HookServices => ServiceLocator.Current.GetAllServices<IServiceHook>();

        internal static IEnumerable<string> HookTypes => HookServices.Select(h => h.ConfigurationEntityType);

        /// <summary>
        /// Clears the hook collection.
        /// </summary>
        /// <param name="context">
        /// The context for which the hook collection should be cleared.
        /// </param>

        public static void Clear(IContext context)
        {
            if (context == null)
            {
                return;
            }
            // Removing the entry makes the next lookup for this context rebuild its collection
            // from storage.
            _hooks.TryRemove(context.Id);
        }

        /// <summary>
        /// Determines whether the collection of the provided context holds a hook.
        /// </summary>
        /// <param name="context">
        /// The context within which the hook operates.
        /// </param>
        /// <param name="originKey">
        /// The origin key of the hook item.
        /// </param>
        /// <returns>
        /// If the collection holds the hook, <see langword="true"/>, otherwise <see langword="false"/>.
        /// </returns>

        public static bool Contains(IContext context, string originKey)
        {
            if (context == null || string.IsNullOrWhiteSpace(originKey))
            {
                return false;
            }

            // The first lookup for a context loads every hook item from storage; later lookups
            // reuse that snapshot.
            var dict = _hooks.GetOrAdd(
                context.Id,
                k => CreateMetaDataCollectionDict(context),
                true);

            return dict.ContainsKey(originKey);
        }

        /// <summary>
        /// Gets all hooks which match the provided event type.
        /// </summary>
        /// <param name="eventType">
        /// The event type to use as a filter predicate.
        /// </param>
        /// <returns>
        /// A collection of <see cref="HookMetaData"/> instances matching <paramref name="eventType"/>.
        /// </returns>

        public static IEnumerable<HookMetaData> Get(ProxyBase proxy, string eventType)
        {
            // Each hook's properties reload its item during filtering, so this costs several
            // storage loads per cached hook.
            return Get(proxy.Context).Where(h =>
            {
                // event type
                if (!eventType.Equals(h.EventType, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!h.Enabled)
                {
                    return false;
                }

                // state
                if (!string.IsNullOrWhiteSpace(h.State) &&
                    !h.State.Equals(proxy.Context.Behaviours.ReleaseBehaviour.GetCurrentState(proxy.PrimaryEntity)))
                {
                    return false;
                }

                // no facet and no element type = all business elements
                if (string.IsNullOrWhiteSpace(h.Facet) &&
                    string.IsNullOrWhiteSpace(h.ElementType) &&
                    proxy.FacetType.Kind == FacetTypeKind.Business)
                {
                    return true;
                }

                // must match facet
                if (!string.IsNullOrWhiteSpace(h.Facet) &&
                    !h.Facet.Equals(proxy.ElementType.FacetType.Name))
                {
                    return false;
                }

                // filter by element type
                if (!string.IsNullOrWhiteSpace(h.ElementType) &&
                    !h.ElementType.Equals(proxy.ElementType.Name))
                {
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Gets the collection of instances for the provided context.
        /// </summary>
        /// <param name="context">
        /// The context to use when retrieving the collection.
        /// </param>
        /// <returns>
        /// The collection for the provided context.
        /// </returns>

        public static IEnumerable<HookMetaData> Get(IContext context)
        {
            if (context == null)
            {
                return Enumerable.Empty<HookMetaData>();
            }

            var dict = _hooks.GetOrAdd(
                context.Id,
                k => CreateMetaDataCollectionDict(context),
                true);

            // This returns the live values of the cached dictionary, not a snapshot.
            return dict.Values;
        }

        /// <summary>
        /// Retrieves an item from the collection.
        /// </summary>
        /// <param name="context">
        /// The context within which the hook operates.
        /// </param>
        /// <param name="originKey">
        /// The item used to initialize the new instance.
        /// </param>
        /// <returns>
        /// A new instance.
        /// </returns>

        public static HookMetaData Get(IContext context, string originKey)
        {
            if (context == null || string.IsNullOrWhiteSpace(originKey))
            {
                return null;
            }

            var dict = _hooks.GetOrAdd(
                context.Id,
                k => CreateMetaDataCollectionDict(context),
                true);

            try
            {
                // An origin key that is not cached is loaded from storage and added on demand.
                return dict.GetOrAdd(originKey, k =>
                {
                    var item = context.Storage.LoadByOriginKey<IItem>(originKey);

                    if (item == null)
                    {
                        // InvalidOperationException is not caught by the ArgumentException handler
                        // below, so an origin key missing from storage reaches the caller as an
                        // exception.
                        throw new InvalidOperationException("The hook " + originKey + " can not be found in storage " + context.Id + ".");
                    }

                    return new HookMetaData(context, item);
                },
                false);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a new instance to the collection.
        /// </summary>
        /// <param name="context">
        /// The context within which the hook operates.
        /// </param>
        /// <param name="item">
        /// The item used to initialize the new instance.
        /// </param>
        /// <returns>
        /// A new instance.
        /// </returns>

        public static HookMetaData Get(IContext context, IItem item)
        {
            if (context == null || item.EnsureOriginKey() == null)
            {
                return null;
            }

            var dict = _hooks.GetOrAdd(
                context.Id,
                k => CreateMetaDataCollectionDict(context),
                true);

            var result = dict.GetOrAdd(
                item.OriginKey,
                k => new HookMetaData(context, item),
                true);

            // If the cached entry for this origin key loads a different item than the one passed
            // in, null is returned.
            if (!result.Item.PrimaryKey.Equals(item.PrimaryKey))
            {
                return null;
            }

            return result;
        }

        private static ThreadsafeDictionary<string, HookMetaData> CreateMetaDataCollectionDict(IContext context)
        {
            var dict = new ThreadsafeDictionary<string, HookMetaData>();

            // Loads every item whose type belongs to a registered hook and that the current user
            // may open.
            foreach (var item in context.Storage.FindEntities<IItem>(null, HookTypes, null, null, null, null, PermissionType.OpenElement))
            {
                dict.GetOrAdd(item.EnsureOriginKey().OriginKey, d => new HookMetaData(context, item), true);
            }

            return dict;
        }

        /// <summary>
        /// Tries to remove the hook from the collection and to de-persist the item
        /// which stores the hook.
        /// </summary>
        /// <returns>
        /// If the hook was removed from the collection, <see langword="true"/>,
        /// otherwise <see langword="false"/>.
        /// </returns>

        public bool Delete()
        {
            // The item is deleted from storage only when the hook was still in this context's
            // cache.
            if (_hooks.TryGetValue(Context.Id, out var dict) && dict.TryRemove(Id))
            {
                // Item is loaded several times here; the origin key is cleared afterwards, so
                // later property reads return null.
                Item?.Storage.Delete(Item?.PrimaryKey);
                _itemOriginKey = null;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets a string describing the instance in the provided culture.
        /// </summary>
        /// <param name="culture">
        /// The culture to use when fetching the label value.
        /// </param>
        /// <returns>
        /// The description of the instance in <paramref name="culture"/>.
        /// </returns>

        public string GetDescription(CultureInfo culture)
        {
            return string.Format("{0}", Item?.GetAttributeValue(_descAttribute, culture));
        }

        /// <summary>
        /// Gets a string labelling the instance in the provided culture.
        /// </summary>
        /// <param name="culture">
        /// The culture to use when fetching the label value.
        /// </param>
        /// <returns>
        /// The label of the instance in <paramref name="culture"/>.
        /// </returns>

        public string GetDisplayName(CultureInfo culture)
        {
            return string.Format("{0}", Item?.GetAttributeValue(_nameAttribute, culture));
        }
    }
}
