using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization hides global group definitions (<seealso cref="GroupDefinition"/>).
    /// The groups aren't removed, so the method <seealso cref="ConfigCustomizationBase.HasChanges"/> still returns <see langword="true" />
    /// if this customization has changed a configuration.
    /// </summary>
    public class HideGlobalGroupsCustomization: ConfigCustomizationBase
    {
        /// <summary>
        /// Entities whose type matches this value case-insensitively are handled; any other entity
        /// type makes Configure return false.
        /// </summary>
        internal const string TYPE = "OTX_CUSTOMIZATION_HIDE_GLOBAL_GROUPS";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type hides global groups from the supplied <see cref="IContext"/>.
        /// </summary>
        /// <param name="context"> The <seealso cref="IContext"/> which contains the configuration for the Viewer.</param>
        /// <param name="entity"> The <see cref="IEntity"/> containing the customization information as attributes. </param>
        /// <returns> <see langword="true"/> if the customization was applied without errors, <see langword="false"/> if not. </returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                // A null entity or one of another type returns false before any attribute is read.
                if (entity == null ||
                    !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
                {
                    return false;
                }

                // A missing attribute yields an empty array, so the loop does nothing and the
                // method still returns true.
                string [] affectedGroups = entity.GetAttributeValue(
                    "ATX_CUSTOMIZATION_VALID_FOR_GROUP",
                    new string [0],
                    CultureInfo.InvariantCulture);
                bool onlyForViewerTransaction = entity.GetAttributeValue<bool>(
                    "ATX_CUSTOMIZATION_ONLY_FOR_VIEWER",
                    CultureInfo.InvariantCulture);
                foreach (string affectedGroupName in affectedGroups)
                {
                    GroupDefinition groupDefinition;
                    // A null context, a blank name or an unknown group is skipped, not counted as
                    // a failure; one bad name does not stop the others.
                    if (context == null ||
                        String.IsNullOrWhiteSpace(affectedGroupName) ||
                        !context.Views.GroupDefinitions.TryGetValue(affectedGroupName, out groupDefinition))
                    {
                        continue;
                    }

                    // The group stays in the dictionary and is only filtered, so lookups by its
                    // key keep working.
                    this.Hide(groupDefinition.Filters, onlyForViewerTransaction);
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
