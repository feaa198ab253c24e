/*
 * Makes one named layout the sole default for the diagram entity type of an element type.
 * Configure reads the element type name and finds the element type in the rule set. It takes its
 * Diagram mapping's entity type string and looks up that layout type in the layout configuration.
 * It then clears IsDefault on every current default and sets it on the selected layout. A missing
 * or blank value at any step returns false, and exceptions are logged and also return false.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class SetDefaultLayoutCustomization : ConfigCustomizationBase
    {
        private const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_SET_DEFAULT_LAYOUT";

        public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;
        /// <summary>
        /// Names the hide-layout customization type as a dependency.
        /// </summary>
        public override HashSet<string> DependsOn { get; } = new HashSet<string> { "OTX_CUSTOMIZATION_HIDE_LAYOUT" };

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null ||
                    entity == null || !StringComparer.OrdinalIgnoreCase.Equals(CONFIG_ENTITY_TYPE, entity.Type))
                {
                    return false;
                }

                string name = entity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE",
                            CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(name))
                {
                    return false;
                }

                if (!context.RuleSet.ElementTypes.TryGetValue(name, out ElementType elementType))
                {
                    return false;
                }

                // The first Diagram mapping found in the mapping values is used; other mappings
                // are ignored.
                ElementMapping diagramMapping = elementType.Mappings.Values.FirstOrDefault(m => m.Type == ElementMappingType.Diagram);
                if (diagramMapping == null || string.IsNullOrWhiteSpace(diagramMapping.EntityTypeString))
                {
                    return false;
                }

                string layoutName = entity.GetAttributeValue<string>("ATX_SELECTED_LAYOUT",
                CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(layoutName))
                {
                    return false;
                }

                System.Collections.ObjectModel.ReadOnlyDictionary<string, LayoutType> typeDict = context.LayoutConfig.Types;
                // With no layout types configured, there is nothing to look up.
                if (typeDict.IsEmpty())
                {
                    return false;
                }

                // Both the layout type and the named layout inside it must exist; otherwise the
                // else branch returns false.
                if (typeDict.TryGetValue(diagramMapping.EntityTypeString, out LayoutType layoutType) &&
                    layoutType.Layouts.TryGetValue(layoutName, out LayoutRef layout))
                {
                    // Example: layouts A (default), B and C with "C" selected end as A false, B
                    // false, C true. Choosing the current default clears it and then sets it
                    // again.
                    List<LayoutRef> defaultLayouts = layoutType?.OrderedLayouts?.Where(x => x.IsDefault).ToList();
                    if (defaultLayouts != null && !defaultLayouts.IsEmpty())
                    {
                        defaultLayouts.ForEach(x => x.IsDefault = false);
                    }

                    layout.IsDefault = true;
                }
                else
                    return false;

                return true;
            }
            catch (Exception xc)
            {
                LoggingUtility.LogException(xc);
                return false;
            }
        }
    }
}
