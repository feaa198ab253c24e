/*
 * Inserts a navigation item after an existing one, as described by a customization entity. The new
 * item is deserialized from XML held in an entity attribute and placed after the predecessor found
 * by key. The navigation is then refreshed and the customization's text key, names, descriptions
 * and tooltips are registered. Any exception is logged and turns into a false result.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Diagnostics;
using System.Globalization;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// Customization for adding a navigation item
    /// </summary>
    public class AddNavigationItemCustomization : ConfigCustomizationBase
    {
        #region Fields

        /// <summary>
        /// Configured entity type
        /// </summary>
        public new const string TYPE = "OTX_CUSTOMIZATION_ADD_NAVIGATION_ITEM";

        #endregion

        #region Overrides

        /// <summary>
        /// Configured entity type
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Executes the cutomization
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null || !System.StringComparer.OrdinalIgnoreCase.Equals(this.ConfigurationEntityType, entity.Type))
                {
                    return false;
                }

                // An empty default makes a missing attribute fail the check below instead of
                // passing a null on.
                var existingItemKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_CUSTOMIZAZION_PREDECESSOR_KEY", string.Empty, CultureInfo.InvariantCulture);
                // This attribute holds the item's XML definition, not a key, and is deserialized
                // below.
                var newItemKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_CUSTOMIZAZION_NAVIGATION_ITEM_DEFINITION", string.Empty, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(existingItemKey) || string.IsNullOrEmpty(newItemKey))
                {
                    return false;
                }

                var existingItem = context.Navigation.Items[existingItemKey];
                var navItem = SerializationUtility.FromXml<Item>(newItemKey);

                context.Navigation.OrderedItems.AddAfter(existingItem, navItem);
                // Runs after the insertion so the navigation is refreshed with the new item
                // included.
                context.Navigation.AfterDeserialization();
                CustomizationUtility.TryAddTextKeysAndStrings(
                    context,
                    string.Format("{0}", StorageUtility.GetAttributeValue(entity, "ATX_TEXT_KEY", CultureInfo.InvariantCulture)),
                    CustomizationUtility.GetNames(this, entity),
                    CustomizationUtility.GetDescriptions(this, entity),
                    CustomizationUtility.GetToolTips(this, entity),
                    null,
                    null);

                return true;
            }
            catch (Exception ex)
            {
                // Errors from insertion or text registration end here, so the navigation can
                // already hold the new item when false is returned.
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
                return false;
            }
        }

        #endregion
    }
}
