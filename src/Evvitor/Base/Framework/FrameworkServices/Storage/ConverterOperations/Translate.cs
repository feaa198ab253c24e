/*
 * Machine-translates the English strings of a storage into the culture of each language-pack
 * configuration item and attaches the result to that item as a linked XML file. Both public Run
 * overloads first call CheckPrerequisites, which loads the "en" Strings object and resolves the
 * translation service and the "Storage" file protocol. They then open a transaction and hand each
 * matching item to the private Run. The private Run reads the item's LCID, skips cultures that
 * already have a Strings object but no file link, translates entry by entry, uploads the XML
 * through the protocol and stores the link in the item's file attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evvitor;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>Translate an entire storage</summary>
    public class Translate : CustomOperationBase
    {
        /// <summary>Translate an entire storage</summary>
        /// <param name="storage">Storage to process</param>
        /// <param name="options">Conversion options</param>
        /// <returns>True if something has been done, false otherwise</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // protect against problems
            if (storage == null)
            {
                // A null storage returns false without logging, because options are not consulted
                // before this point.
                return false;
            }

            // check prerequisites
            if (!CheckPrerequisites(storage, options, out IFileProtocol storageProtocol, out Strings sourceStrings, out ITranslationService translationService))
            {
                // CheckPrerequisites has already logged the reason when options carry an event
                // log.
                return false;
            }

            // load all the language pack definitions
            IEnumerable<IItem> languagePacks = storage.UseFindArgs()
                                                      .AppendEntityType<IItem>()
                                                      .WithTypeStrings(TYPE)
                                                      .WithItemKinds(ItemKind.CFG)
                                                      .Execute()
                                                      .OfType<IItem>();

            // translate all
            bool success = false;
            // All packs share one transaction that is committed once after the loop, so an
            // exception in any pack skips the Commit call.
            using (TransactionScope transaction = new TransactionScope(storage))
            {
                foreach (IItem languagePack in languagePacks)
                {
                    // The non-short-circuit |= always calls Run, so every pack is processed even
                    // after an earlier success; packs returning false, true, false give true.
                    success |= Run(translationService, sourceStrings, languagePack, options, storageProtocol);
                }

                transaction.Commit();
            }

            // done
            return success;
        }

        /// <inheritdoc />
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // check prerequisites
            if (!(entity is IItem languagePack) || !StringComparer.OrdinalIgnoreCase.Equals(entity.Type, TYPE))
            {
                // The entity must be an IItem whose type matches case-insensitively, so
                // "otx_config_culture" is accepted; unlike the storage query, the CFG item kind is
                // not checked here.
                return false;
            }

            // check prerequisites
            if (!CheckPrerequisites(entity.Storage,
                options,
                out IFileProtocol storageProtocol,
                out Strings sourceStrings,
                out ITranslationService translationService))
            {
                return false;
            }

            // translate all
            using (TransactionScope transaction = new TransactionScope(entity.Storage))
            {
                // The result is captured first so that Commit runs before the value leaves the
                // using block.
                bool result = Run(translationService, sourceStrings, languagePack, options, storageProtocol);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>Check the prerequisites for the operation</summary>
        /// <param name="storage">Storage</param>
        /// <param name="options">Converter options (if provided, logs warnings about its evaluation)</param>
        /// <param name="protocol">File protocol for storage</param>
        /// <param name="sourceStrings">Source (en) strings</param>
        /// <param name="translationService">Translation service</param>
        /// <returns>True if all pre-requisites are available, false otherwise</returns>
        private bool CheckPrerequisites(IStorage storage, ConverterOptions options, out IFileProtocol protocol, out Strings sourceStrings, out ITranslationService translationService)
        {
            // get englisch Strings
            sourceStrings = storage.GetObject<Strings>("en");

            // get the file storage service
            protocol = null;
            // The outputs are filled in order, so sourceStrings is always set, while protocol
            // stays null when the service or storage check fails.
            if ((translationService = ServiceLocator.Current.GetService<ITranslationService>(null)) == null)
            {
                options?.EventLog?.LogWarning(0, "The 'Translate' converter could not be executed. There was no translation service configured.");
                return false;
            }
            // Only an ApplicationLayerStorage exposes the context whose file protocols are needed
            // for the upload.
            if (!(storage is ApplicationLayerStorage context))
            {
                options?.EventLog?.LogWarning(0, "The 'Translate' converter could not be executed. The given storage is not an 'ApplicationLayerStorage'.");
                return false;
            }
            // The protocol registered under the name "Storage" is the one that later receives the
            // generated XML file.
            if (!context.Context.FileProtocols.TryGetProtocol("Storage", out protocol))
            {
                options?.EventLog?.LogWarning(0, "The 'Translate' converter could not be executed. There is no storage file protocol configured.");
                return false;
            }

            // everything ok
            return true;
        }

        /// <summary>Translate the given language pack</summary>
        /// <param name="translationService">Translation Service</param>
        /// <param name="languagePack">Language pack to translate</param>
        /// <param name="options">Converter options (if provided, logs warnings)</param>
        /// <param name="protocol">File protocol for storage</param>
        /// <returns>True if there was something to do, false otherwise</returns>
        private bool Run(ITranslationService translationService, Strings sourceStrings, IItem languagePack, ConverterOptions options, IFileProtocol protocol)
        {
            // get the culture element with LCID
            int lcid = StorageUtility.GetAttributeValue(languagePack, ATTR_LCID, -1, CultureInfo.InvariantCulture);
            // The default of -1 marks a missing attribute; the invariant culture's LCID (127) is
            // rejected too, since it has no language to translate into.
            if (lcid < 0 || lcid == CultureInfo.InvariantCulture.LCID)
            {
                options?.EventLog?.LogWarning(0,
                    "The 'Translate' converter could not be executed for the culture element {OriginKey} because of a missing LCID.",
                    languagePack.OriginKey);
                return false;
            }

            // get the CultureInfo object
            CultureInfo targetCulture = CultureInfo.GetCultureInfo(lcid);
            // Progress messages share the options' event log; without options the translation runs
            // silently.
            options?.EventLog?.LogInformation(0, "Start translation from 'en' to '{TwoLetterISOLanguageName}' (LCID: {LCID})", targetCulture.TwoLetterISOLanguageName, lcid);

            // Check if there is already 'translated' strings data
            if (languagePack.Storage.TryGetObject(targetCulture.TwoLetterISOLanguageName, out Strings existingStrings) && languagePack.GetAttribute(TYPE_FILE, CultureInfo.InvariantCulture) == null)
            {
                // A Strings object for the target language without a file link is left untouched;
                // when the item already has a file attribute, translation proceeds and that link
                // is replaced.
                options?.EventLog?.LogWarning(0,
                    "The 'Translate' converter could not be executed for the culture {LCID} because there is already a Strings object in the storage and no given language file on the given culture element.",
                    lcid);
                return false;
            }

            // translate
            Strings newStrings = new Strings();
            // The counter is pre-incremented, so progress is logged at 500, 1000 and so on; 1200
            // entries log twice.
            int i = 0;
            // Only null values are skipped, so empty strings are still sent to the translation
            // service, and each result is marked as auto-translated.
            foreach (Strings.Entry entry in sourceStrings.OrderedStrings)
            {
                if (((++i) % 500 == 0) && options != null)
                {
                    options.EventLog?.LogInformation(0,
                        "{Translated} of {Count} strings translated",
                        i,
                        sourceStrings.OrderedStrings.Count);
                }
                // translate non-empty values
                if (entry.Value != null)
                    newStrings.TryAddString(entry.Key, translationService.Translate(entry.Value, _sourceCulture, targetCulture), TextQuality.AutoTranslated);
            }

            // create a strings file
            string stringsXml = newStrings.ToXml();
            // A fresh LinksValue holds only the new link, so any earlier links in the file
            // attribute are overwritten rather than appended.
            LinksValue linksValue = new LinksValue();
            byte[] stringsXmlBytes = Encoding.UTF8.GetBytes(stringsXml);
            // The file is named from the two-letter code, for example LCID 1031 gives "de.xml",
            // and its MIME type is derived from that name.
            string translationFileName = targetCulture.TwoLetterISOLanguageName + StringsFileExtension;
            string mime = MimeTypeUtility.GetMIMEType(translationFileName);
            // The upload happens even when no strings were produced, so the attribute is set
            // although the method then returns false.
            string fileKey = protocol.Add(translationFileName, mime, stringsXmlBytes).Key;
            linksValue.AddLink(protocol, translationFileName, fileKey, mime);
            languagePack.SetAttributeValue(TYPE_FILE, linksValue);

            // true if strings have been created
            return newStrings.OrderedStrings.IsNotEmpty();
        }

        /// <summary>Source culture</summary>
        private readonly CultureInfo _sourceCulture = CultureInfo.GetCultureInfo(1033);
        /// <summary>
        /// Attribute on the language pack that holds the link to the generated strings file.
        /// </summary>
        private const string TYPE_FILE = "ATX_CULTURE_UI_LANGUAGE_FILE";
        /// <summary>
        /// Item type that identifies language-pack configuration items, both in the storage query
        /// and in the entity check.
        /// </summary>
        private const string TYPE = "OTX_CONFIG_CULTURE";
        private const string ATTR_LCID = "ATX_LCID";
        private const string StringsFileExtension = ".xml";
    }
}
