/*
 * Builds pool choices for an attribute. It joins the storage pools that the injected context finds
 * automatically with the pools already stored in the attribute. The stored values are origin keys
 * resolved against the sys-admin context's storage, so a stored pool stays selectable even when
 * the automatic lookup leaves it out. Each pool proxy becomes a localized selectable value, and
 * the base dictionary is returned unchanged.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;

    public class PoolSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;

        private readonly ISysAdminContext _sysAdminContext;

        /// <summary>
        /// Both arguments are required, and only the sys-admin context is read from the service,
        /// once, at construction.
        /// </summary>
        public PoolSelectionFilter(IContextService contextService, IContext context)
        {
            if (contextService == null)
            {
                throw new ArgumentNullException(nameof(contextService));
            }

            this._sysAdminContext = contextService.SysAdminContext;
            this._context = context ?? throw new ArgumentNullException(nameof(context));
        }

        #region IAttributeSelectionFilter Members

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(

            IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            // Union drops proxies that compare equal under the default comparer, so a pool that is
            // both found automatically and stored appears once. Because GetCurrentPools is an
            // iterator, its loads run only when this result is enumerated.
            return this._context.GetStoragePoolsAuto().Union(this.GetCurrentPools(entity, type))
                .Select(x => x.AsLocalizedSelectable());
        }

        private IEnumerable<ProxyBase> GetCurrentPools(IEntity entity, string type)
        {
            // The attribute may hold a single origin key or a collection of keys. Any other value,
            // including null, yields no keys.
            var value = entity.GetAttributeValue(type, CultureInfo.InvariantCulture);
            var originKeys = Enumerable.Empty<string>();

            if (value is string valueString)
            {
                // YieldThis wraps the single key as a one-element sequence so both shapes share
                // the loop below.
                originKeys = valueString.YieldThis();
            }
            else if (value is IEnumerable<string> valueStrings)
            {
                originKeys = valueStrings;
            }

            foreach (var item in originKeys)
            {
                // Keys that do not load from the sys-admin storage are skipped without error.
                if (this._sysAdminContext.Storage.TryLoadByOriginKey(item, out IItem loadedItem))
                {
                    yield return ProxyBase.Get(this._sysAdminContext, loadedItem);
                }
            }
        }

        #endregion
    }
}
