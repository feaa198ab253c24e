using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization allows to set the <seealso cref="ShapeRef.IsAvailableInModelling"/> flag. The definition whether or not the flag is set to true
    /// is forwarded via the <paramref name="entity"/> and must have the following attributes:
    ///   <list type="bullet">
    ///       <item>
    ///           <term>ATX_ITEM_TYPE</term>
    ///           <description>The type of the item the operation should be performed on (e.g. OTX_PROCESS)</description>
    ///       </item>
    ///       <item>
    ///           <term>ATX_DIAGRAM_TYPE</term>
    ///           <description>The diagram type key that is referenced (e.g. Default)</description>
    ///       </item>
    ///       <item>
    ///           <term>ATX_SHAPE_TYPE</term>
    ///           <description> The shape type key that is reference by the diagram type (e.g. OTX_CFF)</description>
    ///       </item>
    ///   </list>
    /// </summary>
    public class IsAvailableInModellingCustomization: ConfigCustomizationBase
    {
        /// <summary>
        /// Entities whose type matches this value case-insensitively are handled; any other entity
        /// type makes Configure return false.
        /// </summary>
        private const string TYPE = "OTX_CUSTOMIZATION_IS_AVAILABLE_IN_MODELLING";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type sets the <seealso cref="ShapeRef.IsAvailableInModelling"/> flag to
        /// make items available for modelling via the <seealso cref="Shape"/> colorization.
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

                string typeKey = entity.GetAttributeValue<string>("ATX_ITEM_TYPE", CultureInfo.InvariantCulture);
                string diagramTypeKey = entity.GetAttributeValue<string>("ATX_DIAGRAM_TYPE", CultureInfo.InvariantCulture);
                string shapeTypeKey = entity.GetAttributeValue<string>("ATX_SHAPE_TYPE", CultureInfo.InvariantCulture);
                // A missing flag reads as false, so the shape is made unavailable unless the
                // entity sets it.
                var isAvailableInModelling = entity.GetAttributeValue<bool>("ATX_IS_AVAILABLE_IN_MODELLING", CultureInfo.InvariantCulture);

                // Unlike the other customizations, these keys are not trimmed, so they must match
                // the configured keys exactly.
                if (String.IsNullOrEmpty(typeKey) || String.IsNullOrEmpty(diagramTypeKey) || String.IsNullOrEmpty(shapeTypeKey))
                {
                    return false;
                }

                // Item type, diagram mapping and shape are looked up in turn, and the first
                // missing one returns false with nothing changed.
                if (!context.Method.ItemTypes.TryGetValue(typeKey, out var itemType))
                {
                    return false;
                }

                if (!itemType.DiagramMappings.TryGetValue(diagramTypeKey, out var diagramMapping))
                {
                    return false;
                }

                if (!diagramMapping.Shapes.TryGetValue(shapeTypeKey, out var shapeRef))
                {
                    return false;
                }

                // The flag is assigned directly, so the entity can switch modelling off as well as
                // on.
                shapeRef.IsAvailableInModelling = isAvailableInModelling;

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
