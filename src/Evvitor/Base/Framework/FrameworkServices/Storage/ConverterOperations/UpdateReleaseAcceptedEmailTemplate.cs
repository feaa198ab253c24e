/*
 * Refreshes the release-accepted email templates on a single item, found by a fixed origin key,
 * with the current localized strings for German (1031) and English (1033). Each of the four
 * values, text and HTML in both cultures, is replaced only when it still equals the built-in
 * constant for that pair, so templates that were edited in any way are left alone. The constants
 * serve only as comparison values; the new text comes from the context's string tables.
 */
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateReleaseAcceptedEmailTemplate : Configuration.StorageConverter.CustomStorageOperationBase
    {
        /// <summary>
        /// Previous template values in HTML and plain text, suffixed with the culture identifier
        /// they are compared against.
        /// </summary>
        private const string TEMPLATE_HTML_ATTRIBUTE_VALUE_1031 = @"<?xml version=""1.0"" encoding=""utf-8""?><div style=""font-family: Calibri,sans-serif; font-size: 11pt;"">Sehr geehrte(r) Frau/Herr [NAME], <br /><br /> das Element <a href=""[Link:Process]"" style=""color: #106ebe"">[TITLE]</a> (Typ: [TYPE]) wurde von [FROM] freigegeben. <br /><br /><span style=""color: #888"">Dies ist eine von Evvitor Web automatisch generierte Nachricht.</span></div>";
        private const string TEMPLATE_HTML_ATTRIBUTE_VALUE_1033 = @"<?xml version=""1.0"" encoding=""utf-8""?><div style=""font-family: Calibri,sans-serif; font-size: 11pt;"">Sehr geehrte(r) Frau/Herr [NAME], <br /><br /> das Element <a href=""[Link:Process]"" style=""color: #106ebe"">[TITLE]</a> (Typ: [TYPE]) wurde von [FROM] freigegeben. <br /><br /><span style=""color: #888"">Dies ist eine von Evvitor Web automatisch generierte Nachricht.</span></div>";
        private const string TEMPLATE_TEXT_ATTRIBUTE_VALUE_1031 = "Sehr geehrte(r) Frau/Herr [NAME], \n das Element '[TITLE]' (Typ: [TYPE]) wurde von [FROM] freigegeben. \n\n Dies ist eine von Evvitor Web automatisch generierte Nachricht.";
        /// <summary>
        /// The comparison is exact, so this English text only matches a stored value that keeps its
        /// leading newline and indentation; a trimmed copy would not be replaced.
        /// </summary>
        private const string TEMPLATE_TEXT_ATTRIBUTE_VALUE_1033 = "\n    Dear [NAME],\n\n    The release of [TITLE] ([TYPE]) has been accepted by [FROM].\n\n    This is an automatically generated message by Evvitor.\n  ";

        /// <summary>
        /// Origin key of the item that holds the template attributes; it is the only item this
        /// operation reads or writes.
        /// </summary>
        private const string ORIGIN_KEY = "D77C701A-469D-468C-8B16-EF4B04E1437D";

        /// <summary>
        /// The email template text attribute type.
        /// </summary>
        private const string TEMPLATE_TEXT_ATTRIBUTE = "ATX_ACCOUNT_EMAIL_TEMPLATE";

        /// <summary>
        /// The email template HTML attribute type.
        /// </summary>
        private const string TEMPLATE_HTML_ATTRIBUTE = "ATX_ACCOUNT_EMAIL_TEMPLATE_HTML";

        /// <summary>
        /// The multi-language string key for <see cref="TEMPLATE_TEXT_ATTRIBUTE"/>.
        /// </summary>
        private const string TEMPLATE_TEXT_ATTRIBUTE_STRING = "ReleaseAcceptedEmailTemplate";

        /// <summary>
        /// The multi-language string key for <see cref="TEMPLATE_HTML_ATTRIBUTE"/>.
        /// </summary>
        private const string TEMPLATE_HTML_ATTRIBUTE_STRING = "ReleaseAcceptedEmailTemplateHTML";

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (storage == null)
            {
                return false;
            }

            // 1031 is German (Germany) and 1033 is English (United States); the same cultures
            // select both the stored attribute values and the string tables.
            var cultureGerman = CultureInfo.GetCultureInfo(1031);
            var cultureEnglish = CultureInfo.GetCultureInfo(1033);

            var context = storage.GetFromApplicationLayerStorage<IContext>(als => als.Context);
            // The replacement strings are looked up by key in each culture's table, using the two
            // multi-language string names declared above.
            var germanStrings = context.GetStrings(cultureGerman).AllStrings;
            var englishStrings = context.GetStrings(cultureEnglish).AllStrings;
            var typeItem = StorageUtility.LoadByOriginKey<IItem>(storage, ORIGIN_KEY);

            var textAttributeValueGerman = StorageUtility.GetAttributeValue<string>(typeItem, TEMPLATE_TEXT_ATTRIBUTE, null, cultureGerman);
            // Calling Equals on the constant returns false for a null value, so an item that has
            // no such value gets no write.
            if (TEMPLATE_TEXT_ATTRIBUTE_VALUE_1031.Equals(textAttributeValueGerman))
            {
                StorageUtility.SetAttributeValue(typeItem, TEMPLATE_TEXT_ATTRIBUTE, cultureGerman, germanStrings[TEMPLATE_TEXT_ATTRIBUTE_STRING].Value);
            }

            var textAttributeValueEnglish = StorageUtility.GetAttributeValue<string>(typeItem, TEMPLATE_TEXT_ATTRIBUTE, null, cultureEnglish);
            if (TEMPLATE_TEXT_ATTRIBUTE_VALUE_1033.Equals(textAttributeValueEnglish))
            {
                StorageUtility.SetAttributeValue(typeItem, TEMPLATE_TEXT_ATTRIBUTE, cultureEnglish, englishStrings[TEMPLATE_TEXT_ATTRIBUTE_STRING].Value);
            }

            // The HTML attribute is checked separately from the text one, so one can be replaced
            // while the other, if edited, is kept.
            var htmlAttributeValueGerman = StorageUtility.GetAttributeValue<string>(typeItem, TEMPLATE_HTML_ATTRIBUTE, null, cultureGerman);
            if (TEMPLATE_HTML_ATTRIBUTE_VALUE_1031.Equals(htmlAttributeValueGerman))
            {
                StorageUtility.SetAttributeValue(typeItem, TEMPLATE_HTML_ATTRIBUTE, cultureGerman, germanStrings[TEMPLATE_HTML_ATTRIBUTE_STRING].Value);
            }

            var htmlAttributeValueEnglish = StorageUtility.GetAttributeValue<string>(typeItem, TEMPLATE_HTML_ATTRIBUTE, null, cultureEnglish);
            if (TEMPLATE_HTML_ATTRIBUTE_VALUE_1033.Equals(htmlAttributeValueEnglish))
            {
                StorageUtility.SetAttributeValue(typeItem, TEMPLATE_HTML_ATTRIBUTE, cultureEnglish, englishStrings[TEMPLATE_HTML_ATTRIBUTE_STRING].Value);
            }

            // Returns true for any non-null storage, whether or not a value was replaced.
            return true;
        }
    }
}
