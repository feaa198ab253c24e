/*
 * Sets the NotRestrictedByPermissions flag on a method's diagram type and/or item type whose key
 * is named by the entity. The flag and target name are read from the entity, and both type tables
 * of the concrete Method are searched. Each concrete type that is found is updated. Errors are
 * logged and give false.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class ChangeRestrictionByPermissionCustomization : ConfigCustomizationBase
    {
        public override string ConfigurationEntityType => "OTX_CUSTOMIZATION_CHANGE_RESTRICTION_BY_PERMISSION";

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                bool notRestrictedByPermissions = entity.GetAttributeValue<bool>("ATX_CUSTOMIZATION_NOT_RESTRICTED_BY_PERMISSIONS", null);
                string targetElementType = entity.GetAttributeValue<string>("ATX_ENTITY_TYPE", null);

                if (string.IsNullOrWhiteSpace(targetElementType))
                {
                    return false;
                }

                // If context.Method is not this concrete type, method is null, and the next line
                // throws; the catch turns that into false.
                FrameworkServices.Configuration.Method.Method method = context.Method as FrameworkServices.Configuration.Method.Method;

                // The single & runs both lookups, so both out variables are always assigned. False
                // is returned only when the name is in neither table.
                if (!method.DiagramTypes.TryGetValue(targetElementType, out IDiagramType diagramType) &
                    !method.ItemTypes.TryGetValue(targetElementType, out IItemType itemType))
                {
                    return false;
                }

                // A name found only as an item type leaves diagramType null, so this is skipped
                // and only the item type is changed.
                if (diagramType is DiagramType diagramTypeImplementation)
                {
                    diagramTypeImplementation.NotRestrictedByPermissions = notRestrictedByPermissions;
                }

                if (itemType is ItemType itemTypeImplementation)
                {
                    itemTypeImplementation.NotRestrictedByPermissions = notRestrictedByPermissions;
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
