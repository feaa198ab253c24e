/*
 * Offers the entities of one configured type as the selectable values of an attribute. The
 * constructor reads the EntityType setting once, and both CompleteSelection and FilterSelection
 * ignore the base selection they are given and delegate to GetValues. GetValues takes the storage
 * from the entity, or else from the current context service, and queries it for that type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// An <see cref="IAttributeSelectionFilter"/> to select all items where the settings criterias are matched.
    /// </summary>
    /// <seealso cref="IAttributeSelectionFilter" />
    public class EntitySelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Entity type name read from the EntityType setting; it is fixed for the lifetime of the
        /// filter.
        /// </summary>
        private readonly string _entityType;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntitySelectionFilter"/> class.
        /// </summary>
        /// <param name="settings"> User defined settings. Containing the setting EntityType (<see cref="Rules.Entity"/>) </param>
        public EntitySelectionFilter(SettingsBase settings)
        {
            // A missing setting throws here at construction, so a misconfigured filter fails
            // before any selection is requested.
            if (!settings.TryGetValue("EntityType", out var entityTypeSetting)) throw new InvalidOperationException("The setting EntityType was not provided");
            _entityType = entityTypeSetting.Value;
        }

        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc/>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) => GetValues(entity?.Storage).ToDictionary(v => v.Key).AsReadOnly();

        /// <inheritdoc/>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection) => GetValues(entity?.Storage);

        /// <summary>
        /// Builds the list from a storage search. The first lambda passes OriginKey, and the second
        /// gives the display text from the AT_ID attribute, falling back to OriginKey when AT_ID is
        /// missing or not a string. CompleteSelection turns the result into a dictionary with the
        /// default key comparer, so two values with the same key would make ToDictionary throw.
        /// </summary>
        private IEnumerable<ISelectableValue> GetValues(IStorage storage)
        {
            // This fallback covers a null entity (both callers pass entity?.Storage) or an entity
            // without storage.
            if (storage == null) storage = ServiceLocator.Current.GetService<IContextService>()?.Current?.Storage;
            // With no storage at all, the result is empty, and CompleteSelection then returns an
            // empty dictionary.
            if (storage == null) return Enumerable.Empty<ISelectableValue>();
            // Searches only the one configured type, resolves versions with DetectFromRole and
            // keeps only entities the user may open.
            return storage.FindEntities(_entityType.YieldThis(), null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement).AsLocalizedSelectable(e => e.OriginKey, (e, c) => StorageUtility.GetAttributeValue(e, "AT_ID", CultureInfo.InvariantCulture) as string ?? e.OriginKey);
        }
    }
}
