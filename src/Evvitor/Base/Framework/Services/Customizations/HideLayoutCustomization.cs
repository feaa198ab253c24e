using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization hides the user-selectable layout for the given item type. This is useful if the content of
    /// the editor is dependent on a certain layout selection, so the selection cannot be cleared completely.
    /// The customization sets the layout to be not shown in the layout selection dropdown in the editor,
    /// keeping the current layout selection.
    /// </summary>
    public class HideLayoutCustomization : ConfigCustomizationBase
    {
        /// <summary>
        /// Entities whose type matches this value case-insensitively are handled; any other entity
        /// type makes Configure return false.
        /// </summary>
        internal const string TYPE = "OTX_CUSTOMIZATION_HIDE_LAYOUT";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type hides layout selection in the editor based on an element type.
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

                string elementTypeName = entity.GetAttributeValue<string>(
                    "ATX_VALID_FOR_ELEMENT_TYPE",
                    CultureInfo.InvariantCulture);
                if (String.IsNullOrWhiteSpace(elementTypeName))
                {
                    return false;
                }

                // The element type is looked up in the rule set directly, not under a facet type.
                if (!context.RuleSet.ElementTypes.TryGetValue(elementTypeName, out ElementType elementType))
                {
                    return false;
                }

                // Only the first diagram mapping is used; an element type without one cannot have
                // a layout to hide.
                ElementMapping diagramMapping = elementType.Mappings.Values.FirstOrDefault(m => m.Type == ElementMappingType.Diagram);
                if (diagramMapping == null)
                {
                    return false;
                }

                string layoutKey = entity.GetAttributeValue<string>(
                    "ATX_SELECTED_LAYOUT",
                    CultureInfo.InvariantCulture);

                // An empty layout key, an unknown layout type or an unknown layout leaves the
                // configuration unchanged and returns false.
                if (!String.IsNullOrEmpty(layoutKey))
                {
                    if (context.LayoutConfig.Types.TryGetValue(diagramMapping.EntityTypeString, out LayoutType layoutType) &&
                        layoutType.Layouts.TryGetValue(layoutKey, out LayoutRef layoutRef))
                    {
                        // An "editor" filter only removes the layout from the editor's selection
                        // list; the current selection is kept.
                        layoutRef.Filters.Add(new Filter { Key = "editor" });

                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                e.LogException();
                return false;
            }
        }
    }
}
