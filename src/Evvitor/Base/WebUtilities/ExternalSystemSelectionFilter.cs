/*
 * Supplies the selectable values for an external-system attribute. The values are the items in the
 * system administration storage whose type matches what the registered external services declare
 * for that attribute type. Both selection methods return nothing when that storage is unavailable.
 * They build the same localized entries keyed by origin key, with the entity's existing value
 * added as a fallback when the list is empty. CompleteSelection returns a dictionary, and
 * FilterSelection returns a list sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.External;

namespace Evvitor.Base.WebUtilities
{
    public class ExternalSystemSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Determines whether the attribute selection value can be empty. (Calculated from the MaxOccurs definition)
        /// </summary>
        public bool IsNullable
        {
            // Always true, so an empty selection is allowed.
            get { return true; }
        }

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Without a system administration storage there are no external systems to offer, so
            // an empty dictionary is returned.
            if (WebApplication.SysAdminApplication == null || WebApplication.SysAdminApplication.StorageContext == null || WebApplication.SysAdminApplication.StorageContext.Storage == null)
            {
                return new ReadOnlyDictionary<string, ISelectableValue>(new Dictionary<string, ISelectableValue>());
            }

            // The item's name is used for every localized text. ToDictionary throws if two entries
            // share a key, so origin keys must be unique among the matched items.
            return GetExternalSystems(type).AsLocalizedSelectable(t => t.OriginKey,
                    (t, c) => t.GetName(null, false, c, null), (t, c) => t.GetName(null, false, c, null), (t, c) => t.GetName(null, false, c, null))
                .AddExistingValueAsFallbackIfEmpty(entity, type)
                .ToDictionary(x => ((IKey<string>)x).Key).AsReadOnly();
        }

        /// <summary>
        /// Filters the values for an attribute selection.
        /// </summary>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            if (WebApplication.SysAdminApplication == null || WebApplication.SysAdminApplication.StorageContext == null || WebApplication.SysAdminApplication.StorageContext.Storage == null)
            {
                // CompleteSelection applies the same guard.
                return Enumerable.Empty<ISelectableValue>();
            }

            // Sorting happens before the fallback is appended, so a fallback value comes after the
            // sorted entries.
            return GetExternalSystems(type)
                .AsLocalizedSelectable(t => t.OriginKey,
                    (t, c) => t.GetName(null, false, c, null), (t, c) => t.GetName(null, false, c, null), (t, c) => t.GetName(null, false, c, null))
                .OrderBy(s => s.Name)
                .AddExistingValueAsFallbackIfEmpty(entity, type);
        }

        /// <summary>
        /// Returns all external systems.
        /// </summary>
        /// <param name="attributeType">The external system attribute type name.</param>
        private IEnumerable<ProxyBase> GetExternalSystems(string attributeType)
        {
            // Each attribute type matches case-insensitively against what every IExternalService
            // reports. Distinct collapses item types reported by several systems into one filter
            // entry. The query is lazy and runs when FindEntities enumerates it.
            var types = ServiceLocator.Current.GetAllServices<IExternalService>()
                .SelectMany(s => s.GetExternalSystems())
                .Where(e => StringComparer.OrdinalIgnoreCase.Equals(e.ConfigurationAttributeType, attributeType))
                .Select(e => e.ConfigurationItemType).Distinct();

            // Only IItem entities whose type is among the collected item types are returned, each
            // wrapped as a proxy of the system administration context.
            return WebApplication.SysAdminApplication.StorageContext.Storage
                .FindEntities(typeof(IItem).YieldThis(), itemKindFilter: null, typeStringFilter: types).Select(e => ProxyBase.Get(WebApplication.SysAdminApplication.StorageContext, e));
        }
    }
}
