using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// An <see cref="IAttributeSelectionFilter"/> to set the <see cref="Attribute.AttributeType.Multiple"/> where the selectable items come from a fix set of list.
    /// </summary>
    /// <seealso cref="IAttributeSelectionFilter" />
	public class RenameablePlainTextStringsSelectionFilter : IAttributeSelectionFilter
	{
        /// <summary>
        /// Gets the <see cref="TextFormat"/> to search for.
        /// </summary>
        protected virtual TextFormat Format => TextFormat.Plain;

        #region IAttributeSelectionFilter

        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc />
		public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Keys are compared ignoring case, so two renameable values differing only in case
            // would make ToDictionary throw.
            return GetValues(entity?.Storage).ToDictionary(v => v.Key, StringComparer.OrdinalIgnoreCase).AsReadOnly();
        }

		/// <inheritdoc/>
		public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection) => GetValues(entity.Storage);

		/// <summary>
		/// Values come from the storage's own context when it has one, else from the current
		/// service context.
		/// </summary>
		private IEnumerable<ISelectableValue> GetValues(IStorage storage)
		{
			IContext? storageContext = null;
			if (storage is ApplicationLayerStorage applicationLayerStorage) storageContext = applicationLayerStorage.Context;
			storageContext ??= ServiceLocator.Current.GetService<IContextService>()?.Current;
			// With no context at all the list is empty instead of failing.
			if(storageContext == null) return Enumerable.Empty<ISelectableValue>();
			// Display text is the localized name followed by the raw key in parentheses, and the
			// list is sorted by that text.
			return storageContext
				.RenameableStrings
				.GetRenameableValues(Format)
                .AsLocalizedSelectable(e => e, (e, c) => e.AsLocalizable().GetLocalizedDisplayName(storage, c) + " (" + e + ")")
                .OrderBy(e => (e as IDisplayName).GetDisplayName(ExternalServices.GetDataCulture())); // Only reason why this can't be set as selectionMode is, that we need to have context for the localization
		}

        #endregion
    }
}
