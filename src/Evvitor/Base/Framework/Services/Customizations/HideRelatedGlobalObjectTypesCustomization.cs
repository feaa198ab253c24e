/*
 * Removes related filters for types tied to release-cycle element types listed in the entity. It
 * takes the first item of the "RelatedGlobalObjects" group, which must be a RelatedContextBase.
 * Release behaviour types are read from the entity's application layer storage. For each
 * configured name that matches a release behaviour key, the version, element container, version
 * container and variant types are collected. Matching filters are then removed from the ordered
 * filter list. Failures are logged and return false.
 */
using Newtonsoft.Json.Linq;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class HideRelatedGlobalObjectTypesCustomization : ConfigCustomizationBase
    {
        /// <summary>
        /// Key of the group definition whose first item holds the related filters.
        /// </summary>
        private const string GROUP_KEY = "RelatedGlobalObjects";
        public const string TYPE = "OTX_CUSTOMIZATION_HIDE_RELATED_GLOBAL_OBJECT_TYPES";
        private const string TYPES_TO_BE_HIDDEN_ATTRIBUTE = "ATX_CUSTOMIZATION_HIDE_GLOBAL_RELATED_TYPES";

        public override string ConfigurationEntityType => TYPE;

        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
                {
                    return false;
                }

                string[] configurationEntityTypes = entity.GetAttributeValue<string[]>(TYPES_TO_BE_HIDDEN_ATTRIBUTE, new string[0], CultureInfo.InvariantCulture);

                // First throws when no group has this key or the group has no items, so those
                // cases end in the catch and return false.
                GroupItem item = context.Views.OrderedGroupDefinitions.First(g => g.Key == GROUP_KEY)?.OrderedItems.First();
                // The is test is also false for a null item.
                if(!(item is RelatedContextBase))
                {
                    return false;
                }

                RelatedContextBase group = (RelatedContextBase)item;

                Behaviours behaviours = StorageUtility.GetFromApplicationLayerStorage(entity.Storage, (ApplicationLayerStorage als) => als.Context.Behaviours);
                var releaseBehaviourTypes = behaviours?.ReleaseBehaviourSetting?.OrderedTypes;
                // A missing behaviours object, setting or type list all yield null and stop here.
                if (releaseBehaviourTypes == null)
                {
                    return false;
                }

                // Get all types related to release cycle element types and remove them from the related filters.
                IEnumerable<string> typesRelatedToReleaseCycle =
                    from r in (configurationEntityTypes).Select(r => releaseBehaviourTypes.FirstOrDefault(rt => rt.Key == r)).ExcludeNullValues()
                    from t in new List<string>() { r.VersionType, r.ElementContainerType, r.VersionContainerType, r.VariantType}.ExcludeNullValues()
                    select t;
                // Example: one configured type whose VersionType and VariantType are set and whose
                // container types are null gives two candidates. Only the ordered list is changed;
                // the RelatedFilters lookup keeps its entries.
                foreach (string typeToBeHidden in typesRelatedToReleaseCycle)
                {
                    if (group.RelatedFilters.ContainsKey(typeToBeHidden))
                    {
                        group.OrderedRelatedFilters.Remove(group.RelatedFilters[typeToBeHidden]);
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
