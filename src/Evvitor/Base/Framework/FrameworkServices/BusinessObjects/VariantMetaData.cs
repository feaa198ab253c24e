/*
 * Keeps a shared cache, per storage connection string, of wrappers around that storage's variant
 * items, keyed by origin key without regard to case. The first lookup for a connection string
 * loads every variant item into the cache, and Clear or the storage's disposal drops that entry so
 * the next lookup loads it again. The Get overloads find a wrapper by ID or by item, and they swap
 * a flat cached item for the one passed. GetConnectedVariant follows the variant connection from a
 * version container. IsActivated reports whether any non-master variant exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public sealed partial class VariantMetaData : IDisplayName, IDescription, IEquatable<VariantMetaData>
    {
        private const string CONNECTION_TYPE_NAME = "CTX_HAS_VARIANT";

        /// <summary>
        /// Origin key of the master variant item that GetMaster loads.
        /// </summary>
        private const string MASTER_VARIANT_ORIGINKEY = "D7B10064-4B27-4F9A-99B1-EA496CA97DC2";

        private const string TYPE_NAME = "OTX_VARIANT";

        private const string USER_GROUPS_ATTRIBUTE = "ATX_USER_GROUPS";

        /// <summary>
        /// The outer key is the storage connection string and the inner key is the variant origin
        /// key. The field is static, so every caller in the process shares it.
        /// </summary>
        private static readonly ThreadsafeDictionary<string, ThreadsafeDictionary<string, VariantMetaData>> _variantInformation = new ThreadsafeDictionary<string, ThreadsafeDictionary<string, VariantMetaData>>();

        private bool _isMaster;

        private IItem _item;

        private string _originKey;

        private VariantMetaData(IStorage storage, IItem item)
        {
            this.Storage = storage;

            Item = item;
        }

        public string Id => _originKey;

        public bool IsMaster => _isMaster;

        public IItem Item
        {
            get { return _item; }

            // Keeps the cached origin key and master flag in step with the item. Null clears both,
            // and the flag is set only when the master attribute reads true.
            private set
            {
                _item      = value;
                _originKey = _item?.OriginKey;

                this._isMaster = _item?.GetAttributeValue<bool>("application/x-attribute.is-master-variant") == true;
            }
        }

        /// <summary>
        /// Reads the key from Item, whereas Id returns the copy kept by the Item setter.
        /// </summary>
        public string Key => Item.OriginKey;

        public string Name
        {
            get { return $"{Item.GetAttributeValue("AT_NAME", ExternalServices.GetDataCulture())}"; }

            internal set { Item.SetAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), value); }
        }

        public IStorage Storage { get; private set; }

        /// <summary>
        /// The user groups whose origin keys the variant item holds in its user groups attribute;
        /// keys that load no group are skipped.
        /// </summary>
        public IEnumerable<IUserGroup> UserGroups => Configuration.RelatedEntitiesContext.GetOriginKeys(Item, USER_GROUPS_ATTRIBUTE, null)
            .Select(k => StorageUtility.LoadByOriginKey<IUserGroup>(Storage, k))
            .Where(g => g != null);

        public string Title => Name;

        /// <summary>
        /// Drops the cached variants of the context's storage, so the next Get for that connection
        /// string loads them again.
        /// </summary>
        public static void Clear(IContext context)
        {
            if (context == null)
            {
                return;
            }

            _variantInformation.TryRemove(context.Storage.ConnectionString);
        }

        public static IEnumerable<VariantMetaData> Get(IStorage storage)
        {
            if (storage == null)
            {
                return Enumerable.Empty<VariantMetaData>();
            }

            // Returns the cached wrappers, loading all variant items of the storage on first use.
            var elements = _variantInformation.GetOrAdd(storage.ConnectionString, _ => CreateMetaDataCollectionDict(storage));
            return elements.Values;
        }

        public static VariantMetaData Get(IStorage storage, string id)
        {
            if (storage?.ConnectionString == null || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // Populate buffer, if not already done.
            _variantInformation.GetOrAdd(storage.ConnectionString, _ => CreateMetaDataCollectionDict(storage));
            // Loads whatever item has that origin key, without checking its type, and passes it to
            // the item overload, which adds it to the cache if it is missing.
            var item = storage.LoadByOriginKey<IItem>(id);
            if (item == null)
            {
                return null;
            }

            return VariantMetaData.Get(storage, item);
        }

        public static VariantMetaData Get(IStorage storage, IItem item)
        {
            if (storage == null || item == null)
            {
                return null;
            }

            var key = item.OriginKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var elements = _variantInformation.GetOrAdd(storage.ConnectionString, _ => CreateMetaDataCollectionDict(storage));
            // Wraps the item only when no wrapper is cached under its origin key; otherwise the
            // cached wrapper is reused.
            var result   = elements.GetOrAdd(key, _ => new VariantMetaData(storage, item));

            // If this object is a very flat representation of the Item or if the storage has changed,
            // remap the item and storage to enable an update.
            if (!(result.Item is ItemProxy))
            {
                // A cached item that is not an ItemProxy is swapped for the passed item, and
                // Storage takes that item's storage rather than the storage argument.
                result.Item    = item;
                result.Storage = item.Storage;
            }

            // Object has been recreated but caller still has the old instance.
            if (!result.Item.OriginKey.Equals(item.OriginKey))
            {
                // Compares origin keys with case here, although the cache ignores case. A cached
                // ItemProxy keyed ABC, looked up with an item keyed abc, is found but kept, so the
                // call returns null.
                return null;
            }

            return result;
        }

        public static VariantMetaData GetConnectedVariant(IStorage storage, IItem item)
        {
            if (storage == null || item == null)
            {
                return null;
            }

            // Only version containers have a variant, and only while the storage has at least one
            // non-master variant. IsActivated also fills the cache.
            if (item.Kind != ItemKind.VersionContainer || !IsActivated(storage))
            {
                return null;
            }

            var targetItem = item.GetConnectedTargetItems(TYPE_NAME, CONNECTION_TYPE_NAME).FirstOrDefault();
            if (targetItem == null)
            {
                return null;
            }

            return Get(storage, targetItem);
        }

        public static VariantMetaData GetMaster(IStorage storage)
        {
            if (storage == null)
            {
                return null;
            }

            return Get(storage, MASTER_VARIANT_ORIGINKEY);
        }

        public static bool IsActivated(IStorage storage)
        {
            // A null storage yields no variants and so returns false; a storage holding only the
            // master variant is not activated.
            return Get(storage).Where(v => !v.IsMaster)
                .IsNotEmpty();
        }

        public static void RecalculateAfterImport(
            IEnumerable<IEntity> importedEntities,
            IContext             targetContext,
            IEventLog            pluginLog,
            IEventLog            contextLog)
        {
            if (targetContext == null)
            {
                throw new ArgumentNullException("targetContext");
            }

            if (pluginLog != null)
            {
                pluginLog.LogInformation(0, Resources.StartingVariantCalculation);
            }

            if (contextLog != null)
            {
                contextLog.LogInformation(0, Resources.StartingVariantCalculation);
            }

            var items = importedEntities.Where(x => x.Type == TYPE_NAME).ToList();
            if (items.IsEmpty())
            {
                if (contextLog != null)
                {
                    contextLog.LogVerbose(0, "No variants for recalculation.");
                }

                if (pluginLog != null)
                {
                    pluginLog.LogInformation(0, Resources.FinishedVariantCalculation);
                }

                if (contextLog != null)
                {
                    contextLog.LogInformation(0, Resources.FinishedVariantCalculation);
                }

                return;
            }

            foreach (var item in items)
            {
                // Each call adds the imported variant to the target storage's cache, or swaps a
                // flat cached item for the imported one.
                VariantMetaData.Get(targetContext.Storage, item.GetItemOfEntity());
            }

            if (pluginLog != null)
            {
                pluginLog.LogInformation(0, Resources.FinishedVariantCalculation);
            }

            if (contextLog != null)
            {
                contextLog.LogInformation(0, Resources.FinishedVariantCalculation);
            }
        }

        private static ThreadsafeDictionary<string, VariantMetaData> CreateMetaDataCollectionDict(
            IStorage storage)
        {
            // Case-insensitive, so origin keys that differ only in case share one entry, and the
            // first one found is kept.
            var result = new ThreadsafeDictionary<string, VariantMetaData>(StringComparer.OrdinalIgnoreCase);

            using (var items = storage.FindEntities<IItem>(null, new[] { TYPE_NAME }).GetEnumerator())
            {
                while (items.MoveNext())
                {
                    var item = items.Current;
                    var key  = item.OriginKey;
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    result.GetOrAdd(key, _ => new VariantMetaData(storage, item));
                }
            }

            // When storage goes away, remove the buffer so the next request will
            // repopulate on demand.
            var disposable = storage as IDisposable<IStorage>;
            if (disposable != null)
            {
                // At disposal the handler removes whatever entry is under the connection string,
                // so the next Get reloads from the storage then in use.
                disposable.Disposing += (s, e) => _variantInformation.TryRemove(storage.ConnectionString);
            }

            return result;
        }

        /// <summary>
        /// Admins always pass, and a variant with no user groups is open to everyone. Otherwise the
        /// user must belong to one of its groups, and UserGroups loads those groups again on each
        /// use.
        /// </summary>
        public bool CanAccess(IUser user)
        {
            if (user.IsAdmin())
            {
                return true;
            }

            if (UserGroups.IsEmpty())
            {
                return true;
            }

            return UserGroups.ContainsUser(user);
        }

        /// <summary>
        /// Deletes only while this wrapper's ID is still in its storage's cache; after Clear it
        /// returns false and leaves the item in storage. On success the cache entry goes first,
        /// then the stored item. Item is then cleared, which also clears Id and IsMaster.
        /// </summary>
        public bool Delete()
        {
            // Remove from search buffer.
            if (_variantInformation.TryGetValue(Storage.ConnectionString, out var elements)
                        && elements.TryRemove(Id))
            {
                // Remove from storage.
                Item?.Storage.Delete(Item.PrimaryKey);

                Item = null;

                return true;
            }

            return false;
        }

        public bool Equals(VariantMetaData other)
        {
            // Two wrappers are equal when they have the same connection string and the same ID,
            // compared with case.
            return other != null && Storage.ConnectionString == other.Storage.ConnectionString && Id == other.Id;
        }

        public string GetDescription(CultureInfo culture)
        {
            return $"{Item.GetAttributeValue("AT_DESC", culture)}";
        }

        public string GetDisplayName(CultureInfo culture)
        {
            // Appends the ID in parentheses; for example, name Europe and ID K1 give "Europe
            // (K1)".
            return $"{Item.GetAttributeValue("AT_NAME", culture)} ({Id})";
        }
    }
}
