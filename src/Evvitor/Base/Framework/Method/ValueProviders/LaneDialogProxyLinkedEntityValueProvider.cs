/*
 * Serves attribute values for a lane edit dialog proxy. When the ShowLaneEntityValue setting is
 * on, reads come from the related entities named by the base-selection-key attribute, and writes
 * are ignored. Otherwise a value is returned only if CheckProxy succeeds and the dialog's origin
 * item carries a true is-set flag for the attribute. CheckProxy succeeds only when every selected
 * base entity resolves to a detail-view property listed in LaneEditMappings for the attribute
 * type. SetValue stores the flag and the value on the origin item and returns the changes from
 * both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.LaneEditUtility;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides the value stored on a lane dialog proxy entity or, if configured, the value of the selected lane entity.
    /// </summary>
    public class LaneDialogProxyLinkedEntityValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Read once from the settings. It stays false when there are no settings or no such key.
        /// </summary>
        private readonly bool _showLaneEntityValue;

        public LaneDialogProxyLinkedEntityValueProvider(SettingsBase settings)
        {
            if (settings != null)
            {
                // This is true only when the key exists and its value is true.
                _showLaneEntityValue = settings.TryGetValue("ShowLaneEntityValue", out var setting) && setting.GetValue<bool>();
            }
        }

        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }

        /// <inheritdoc/>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // A null argument or an empty type yields null instead of an exception.
            if (context == null)
            {
                return null;
            }

            if (entity == null)
            {
                return null;
            }

            if (culture == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            if (_showLaneEntityValue)
            {
                // In this mode the value comes through RelatedEntitiesContext from the single
                // selection-key attribute. CheckProxy and the is-set flag are not consulted.
                return RelatedEntitiesContext.ObtainAttributeValue(RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.base-selection-key", CultureInfo.InvariantCulture));
            }

            // first we check if the current entity corresponds to the proxy dialog entity, otherwise we return null and don't process further
            if (!CheckProxy(context, entity, type, out var item))
            {
                return null;
            }

            var attributeValue = item.OriginItem.GetAttributeValue(type, culture);

            //we only allow access if the attribute is set
            var isSet = item.OriginItem.GetAttributeValue<bool>(StorageAttributes.GetIsSetAttribute<LaneDialogProxyLinkedEntityValueProvider>(this, type, culture));

            return isSet ? attributeValue : null;
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // A null argument or an empty type reports the value as empty.
            if (context == null)
            {
                return true;
            }

            if (entity == null)
            {
                return true;
            }

            if (culture == null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(type))
            {
                return true;
            }

            //if we have no attribute type, we don't care and just let the method itself take a look at the value.
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out IAttributeType attributeType))
            {
                return GetValue(context, entity, culture, type) == null;
            }

            // With a known attribute type, that type's own IsEmpty rule judges what GetValue
            // returns. This includes null when CheckProxy fails or the is-set flag is false.
            return attributeType.IsEmpty(GetValue(context, entity, culture, type));
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            // Lane-entity mode is read-only: writes are dropped and report no changes.
            if (_showLaneEntityValue)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (context == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (entity == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (culture == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (string.IsNullOrEmpty(type))
            {
                return Enumerable.Empty<IStorable>();
            }

            // first we check if the current entity corresponds to the proxy dialog entity, otherwise we return an empty result and don't process further
            if (!CheckProxy(context, entity, type, out var item))
            {
                return Enumerable.Empty<IStorable>();
            }

            var result = new List<IStorable>();

            //we set the isSet flag
            result.AddRange(item.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute<LaneDialogProxyLinkedEntityValueProvider>(this, type, culture), true));

            // Both sets of changes go back in one list, the flag's first and then the value's.
            result.AddRange(item.OriginItem.SetAttributeValue(type, culture, value));

            return result;
        }

        /// <summary>
        /// The entity must be an ItemProxy of kind DialogProxy, and another kind throws
        /// InvalidOperationException. For each selected base entity, this builds an editor
        /// detail-view token, fetches the entity's proxy and looks for the first mapped detail-view
        /// property. An entity that fails any step is skipped. The method returns true only when
        /// every selected entity produced a property. The out item is set even when it returns
        /// false.
        /// </summary>
        protected virtual bool CheckProxy(IContext context, IEntity entity, string type, out ItemProxy item)
        {
            ContextToken token = null;
            var entityInformation = new List<Tuple<ProxyBase, FacetViewProperty>>();

            item = entity as ItemProxy;

            if (item.Kind != ItemKind.DialogProxy)
            {
                throw new InvalidOperationException($"{nameof(DialogProxyValueProvider)} can only be used this items of kind {ItemKind.DialogProxy}.");
            }

            // The selected base entities come from the plural selection-keys attribute. An empty
            // selection fails at once.
            var selectedEntities = GetBaseEntitiesFromDialogEntity(entity, "application/x-attribute.base-selection-keys");

            if (selectedEntities.IsEmpty<IEntity>())
            {
                return false;
            }

            foreach (var selectedEntity in selectedEntities)
            {
                var selectedEntityFacet = context.Rules.DetermineFacet(selectedEntity);

                // An entity without a facet is skipped, which leaves the final count short and
                // makes the check fail.
                if (selectedEntityFacet is null)
                {
                    continue;
                }

                // The token uses the Editor role, the current user, the entity's facet and the
                // entity's own type as the only type.
                if (!ContextToken.TryCreateDetailViewContextToken(
                    new ContextToken(context, 
                    Role.Editor,
                    context.Storage.CurrentUserEntity,
                    selectedEntityFacet,
                    null,
                    selectedEntity.Type.YieldThis()),
                    selectedEntity.Type.YieldThis(),
                    out var selectedEntityToken))
                {
                    continue;
                }

                var proxy = selectedEntityToken.FacetView.DataSource.GetProxy(selectedEntityToken, selectedEntity.OriginKey);

                if (proxy == null)
                {
                    continue;
                }

                // The property lookup uses this token extended with the proxy, while the data
                // source comes from the detail-view token.
                token = ContextToken.CreateContextTokenWithExtendedFilters(
                           selectedEntityToken,
                           proxy);

                // A type with no LaneEditMappings entry skips every entity, so CheckProxy returns
                // false for it.
                if (!LaneEditMappings.TryGetValue(type, out var detailViewTypes))
                {
                    continue;
                }

                //iterate through all possible type names until we found the first one that exists on the method
                FacetViewProperty property = null;

                foreach (var detailViewType in detailViewTypes)
                {
                    property = selectedEntityToken.FacetView.DataSource.GetProperty(token, detailViewType);

                    if (property != null)
                    {
                        entityInformation.Add(Tuple.Create(proxy, property));
                        break;
                    }
                }
            }

            // Example: three selected entities with properties found for two gives 2 ≠ 3, so the
            // check fails, reads return null and writes return nothing.
            return entityInformation.Count() == selectedEntities.Count();
        }
    }
}
