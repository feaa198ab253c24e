using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization allows to rename the cultural sensitive plain text
    /// without the hassle to copy all of the translations. Therefore the so called <seealso cref="IEntity"/>
    /// must have the attributes:
    ///   <list type="bullet">
    ///       <item>
    ///           <term>ATX_CUSTOMIZATION_RENAME_KEY</term>
    ///           <description>The key of the term which should be renamed</description>
    ///       </item>
    ///       <item>
    ///           <term>AT_NAME</term>
    ///           <description>The attribute type of the attribute holding the new cultural sensitive text</description>
    ///       </item>
    ///   </list>
    /// </summary>
    public class RenamePlainTextCustomization: ConfigCustomizationBase
    {
        private const string ATTRIBUTE_TYPE = "AT_NAME";
        /// <summary>
        /// Subclasses override ConfigurationEntityType, and Configure compares against that
        /// property, so inherited logic matches their own type.
        /// </summary>
        private const string TYPE = "OTX_CUSTOMIZATION_RENAME_PLAIN_TEXT";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Default: <see cref="AttributeTypeId.NAME"/>
        /// </summary>
        protected virtual string AttributeType => ATTRIBUTE_TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type allows to rename context sensitive plain texts (<seealso cref="AttributeTypeId.NAME"/>).
        /// In the <seealso cref="IEntity"/> the old key and the new localized text is provided, this <see cref="IConfigCustomization.Configure"/> method
        /// renames every term of every <seealso cref="ContextService.IContext.DataCultures"/>.
        /// </summary>
        /// <param name="context"> The <seealso cref="IContext"/> which contains the configuration for the Viewer.</param>
        /// <param name="entity"> The <see cref="IEntity"/> containing the customization information as attributes. </param>
        /// <returns> <see langword="true"/> if the customization was applied without errors, <see langword="false"/> if not. </returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null)
                {
                    return false; // cannot customize config context
                }

                if (entity == null ||
                    !StringComparer.OrdinalIgnoreCase.Equals(this.ConfigurationEntityType, entity.Type))
                {
                    return false;
                }

                string renameKey = entity.GetAttributeValue<string>(
                    "ATX_CUSTOMIZATION_RENAME_KEY",
                    CultureInfo.InvariantCulture)?.Trim();

                if (String.IsNullOrWhiteSpace(renameKey))
                {
                    return false;
                }

                // Each data culture gets the text for that culture, so one entity renames the key
                // in every language at once.
                foreach (CultureInfo culture in context.DataCultures)
                {
                    var strings = context.GetStrings(culture);

                    // Cultures without a string table are skipped by the null check instead of
                    // failing the whole rename.
                    strings?.Rename(renameKey, entity.GetAttributeValue<string>(this.AttributeType, culture));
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
