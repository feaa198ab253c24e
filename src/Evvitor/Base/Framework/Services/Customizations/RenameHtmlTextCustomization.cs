using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization allows to rename the cultural sensitive HTML text
    /// without the hassle to copy all of the translations. Therefore the so called <seealso cref="IEntity"/>
    /// must have the attributes:
    ///   <list type="bullet">
    ///       <item>
    ///           <term>ATX_CUSTOMIZATION_RENAME_KEY</term>
    ///           <description>The key of the term which should be renamed</description>
    ///       </item>
    ///       <item>
    ///           <term>AT_DESC</term>
    ///           <description>The attribute type of the attribute holding the new cultural sensitive text</description>
    ///       </item>
    ///   </list>
    /// </summary>
    public class RenameHtmlTextCustomization: RenamePlainTextCustomization
    {
        /// <summary>
        /// Overrides AttributeType so the inherited Configure reads the new text from this
        /// attribute instead of AT_NAME.
        /// </summary>
        private const string ATTRIBUTE_TYPE = "AT_DESC";

        /// <summary>
        /// A separate type value lets plain-text and HTML renames be stored and dispatched as
        /// different customizations.
        /// </summary>
        private const string TYPE = "OTX_CUSTOMIZATION_RENAME_HTML_TEXT";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Default: <see cref="AttributeTypeId.DESCRIPTION"/>
        /// </summary>
        protected override string AttributeType => ATTRIBUTE_TYPE;
    }
}
