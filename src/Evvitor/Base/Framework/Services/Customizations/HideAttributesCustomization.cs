using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization hides attributes. Therefore, it searches for attributes with the
    /// given attribute type and hides it in all contexts it is shown and sets all of its fields invalid.
    /// </summary>
    public class HideAttributesCustomization : ConfigCustomizationBase
    {
        /// <summary>
        /// Entities whose type matches this value case-insensitively are handled; any other entity
        /// type makes Configure return false.
        /// </summary>
        internal const string TYPE = "OTX_CUSTOMIZATION_HIDE_ATTRIBUTES";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type hides attributes by removing the fields.
        ///  If the attribute is used in relations, the relation fields will be removed.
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

                string attributeTypeName = entity.GetAttributeValue<string>(
                    "ATX_VALID_FOR_ATTRIBUTE_TYPE",
                    CultureInfo.InvariantCulture);
                bool onlyForViewerTransaction = entity.GetAttributeValue<bool>(
                    "ATX_CUSTOMIZATION_ONLY_FOR_VIEWER",
                    CultureInfo.InvariantCulture);

                if (context == null ||
                    String.IsNullOrWhiteSpace(attributeTypeName) ||
                    context.Views == null)
                {
                    return false;
                }

                List<(GroupDefinition, GroupItem)> attributesInGroups = new List<(GroupDefinition, GroupItem)>();
                // Groups are collected from every content definition of every view, so the same
                // attribute is found wherever it is shown.
                foreach (GroupDefinition groupDefinition in context.Views.OrderedViewDefinitions.SelectMany(v => v.OrderedContentDefinitions).SelectMany(c => c.Groups.Values))
                {
                    foreach (GroupItem item in groupDefinition.Items.Values)
                    {
                        // One item can match both checks and is then added twice; the second
                        // removal finds nothing, and Hide runs on its filters twice.
                        if (item is Attribute attribute && attribute.Key.Equals(attributeTypeName, StringComparison.OrdinalIgnoreCase))
                        {
                            // This item is a direct attribute reference of the specified type
                            attributesInGroups.Add((groupDefinition, attribute));
                        }

                        if (item is IRelationAttributeContext relationAttributeRef &&
                            (relationAttributeRef.RelationAttribute?.Equals(attributeTypeName, StringComparison.OrdinalIgnoreCase) ?? false))
                        {
                            // This item is a relation attribute reference of the specified type
                            attributesInGroups.Add((groupDefinition, item));
                        }
                    }
                }

                // Removal happens only after the scan, because removing inside the loop over Items
                // would change the collection being enumerated.
                foreach (var t in attributesInGroups)
                {
                    // Viewer-only hiding keeps the item and filters it; otherwise the item is
                    // taken out of the group entirely.
                    if (onlyForViewerTransaction)
                    {
                        this.Hide(t.Item2.Filters, true);
                    }
                    else
                    {
                        t.Item1.OrderedItems.Remove(t.Item2);
                    }
                }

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
