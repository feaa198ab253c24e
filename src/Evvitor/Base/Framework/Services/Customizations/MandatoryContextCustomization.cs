/*
 * Raises related contexts from Overridable to Mandatory for relations listed in the entity. Each
 * entry has the form "groupDefinition|itemKey". It resolves through the view group definitions to
 * a group item that must be a RelatedContextBase. Entries that fail any step are skipped. The
 * method still returns true even when nothing changed.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class MandatoryContextCustomization : ConfigCustomizationBase
    {
        internal const string TYPE = "OTX_CUSTOMIZATION_MANDATORY_CONTEXT";

        public override string ConfigurationEntityType => TYPE;

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
                {
                    return false;
                }

                string[] validForRelations = entity.GetAttributeValue<string[]>("ATX_VALID_FOR_RELATIONS", new string[0], CultureInfo.InvariantCulture);
                foreach (string relation in validForRelations)
                {
                    // Example: "Docs|Related" gives two parts and is used; "a|b|c" or "Docs" has a
                    // different length and is ignored.
                    string[] contexts = relation.Split('|');

                    if (contexts.Length == 2)
                    {
                        string groupDefinition = contexts[0];
                        string groupItemKey = contexts[1];

                        // Both keys must resolve, and the item must currently be Overridable.
                        if (context != null && !string.IsNullOrWhiteSpace(relation) &&
                        context.Views.GroupDefinitions.TryGetValue(groupDefinition, out GroupDefinition definition) &&
                        definition.Items.TryGetValue(groupItemKey, out GroupItem groupItem) &&
                        groupItem is RelatedContextBase relatedContext &&
                        relatedContext.Kind == KindType.Overridable)
                        {
                            // Contexts of any other kind are left as they are.
                            relatedContext.Kind = KindType.Mandatory;
                        }
                    }
                }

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
