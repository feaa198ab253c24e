using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization sets the filters for navigation members to include the key "invalid-filtered-fields" so the corresponding UI elements will be hidden.
    /// For a list of available navigation members see <see cref="INavigationContext"/>.
    /// </summary>
    public class HideNavigationItemCustomization: ConfigCustomizationBase
    {
        /// <summary>
        /// Entities whose type matches this value case-insensitively are handled; any other entity
        /// type makes Configure return false.
        /// </summary>
        private const string TYPE = "OTX_CUSTOMIZATION_HIDE_NAV_ITEM";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type sets the filters for navigation members to include the key
        /// "invalid-filtered-fields" so the corresponding UI elements will be hidden.
        /// For a list of available navigation members see <see cref="NavigationMember"/>.
        /// </summary>
        /// <param name="context"> The <seealso cref="IContext"/> which contains the configuration for the Viewer.</param>
        /// <param name="entity"> The <see cref="IEntity"/> containing the customization information as attributes. </param>
        /// <returns> <see langword="true"/> if the customization was applied without errors, <see langword="false"/> if not. </returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null ||
                    !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
                {
                    return false;
                }

                // The key is trimmed before the lookup, so surrounding spaces in the stored value
                // still find the member.
                string navItemKey = entity.GetAttributeValue<string>(
                    "ATX_CUSTOMIZATION_NAV_ITEM_KEY",
                    CultureInfo.InvariantCulture)?.Trim();
                bool onlyForViewerTransaction = entity.GetAttributeValue<bool>(
                    "ATX_CUSTOMIZATION_ONLY_FOR_VIEWER",
                    CultureInfo.InvariantCulture);

                // A blank key or a member not in AllMembers returns false without changing
                // anything.
                if (String.IsNullOrWhiteSpace(navItemKey)
                    || !context.Navigation.AllMembers.TryGetValue(navItemKey, out NavigationMember navItem))
                {
                    return false;
                }

                // The flag limits the hiding to the viewer transaction when set; otherwise the
                // item is hidden everywhere.
                this.Hide(navItem.Filters, onlyForViewerTransaction);
                return true;
            }
            catch (Exception e)
            {
                e.LogException();
                return false;
            }
        }
    }
}
