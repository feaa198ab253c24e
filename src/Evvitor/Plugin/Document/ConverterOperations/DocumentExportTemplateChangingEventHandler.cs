/*
 * Handles a change to a document export template's file link. It clears any earlier parse error
 * and parses the first linked file for the content flags it offers. It stores those as the
 * available flags and prunes the selected flags down to the ones still offered. Every path returns
 * the incoming value unchanged, so the handler only updates other attributes of the entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.Document.Utilities;

namespace Evvitor.Plugin.Document.ConverterOperations
{
    public class DocumentExportTemplateChangingEventHandler : IAttributeChangingEventHandler
    {
        #region constructors *************************************************************

        /// <summary>
        /// Neither the context nor the handler definition is kept; the handler holds no state
        /// between calls.
        /// </summary>
        public DocumentExportTemplateChangingEventHandler(
            IContext context,
            AttributeChangingEventHandlerDefinition settings
        )
        {
        }

        #endregion

        #region methods ***************************************************

        /// <summary>
        /// Only the flags that were selected before are checked, so flags in the collection that
        /// were never selected are not added. For example, selected {A, B} and available {B, C}
        /// store {B}. A null collection removes every selected flag.
        /// </summary>
        private static void RemoveAbandonedContentFlags(IEntity entity,
                                                        ICollection<string> contentFlagsCollection,
                                                        string[] selectedFlags,
                                                        List<string> newSelectedFlags
        )
        {
            // When nothing was selected, the stored selection is left as it is and nothing is
            // written.
            if (selectedFlags != null && selectedFlags.Length != 0)
            {
                foreach (var flag in selectedFlags)
                {
                    if (contentFlagsCollection == null || !contentFlagsCollection.Contains(flag))
                    {
                        newSelectedFlags.Remove(flag);
                    }
                }

                entity.SetAttributeValue("ATP_DocumentContentFlags", newSelectedFlags.ToArray());
            }
        }

        public object OnValueChange(IEntity entity,
                                    string type,
                                    CultureInfo culture,
                                    object oldValue,
                                    object inputValue,
                                    HashSet<IEntity> changedEntities = null
        )
        {
            // The old parse error is deleted first, so a successful parse of the new file leaves
            // no stale error behind.
            entity.DeleteAttribute(entity.Storage, "ATX_DOCUMENT_PARSE_ERROR", CultureInfo.InvariantCulture);

            var linksValue = inputValue as LinksValue;

            if (linksValue != null)
            {
                var filePath = linksValue.Links.FirstOrDefault();
                // A link whose key, locator, title and MIME type are all null counts as no file.
                // The value is accepted without touching the flags.
                if (filePath.FileProtocolKey == null &&
                    filePath.Locator == null &&
                    filePath.Title == null &&
                    filePath.MimeType == null
                   )
                {
                    return linksValue;
                }

                var selectableFlags = new List<string>();
                try
                {
                    selectableFlags =
                        ParserUtility.ParseDocumentContentFlags(entity.Storage, filePath.ToString(),
                                                                CultureInfo.GetCultureInfo("en-US")).ToList();
                }
                catch (Exception ex)
                {
                    // A parse failure stores the message and leaves selectableFlags as the empty
                    // list created above. The steps below then treat the file as offering no
                    // flags.
                    entity.SetAttributeValue(
                                             "ATX_DOCUMENT_PARSE_ERROR",
                                             CultureInfo.InvariantCulture,
                                             ex.Message
                                            );
                }

                // Written even when empty, so a failed parse also clears the flags offered before.
                entity.SetAttributeValue("application/x-attribute.available-content-flags",
                                         selectableFlags?.ToArray());

                var selectedFlags =
                    entity.GetAttributeValue<string[]>("ATP_DocumentContentFlags", CultureInfo.InvariantCulture);

                // With no flags offered, any existing selection is replaced by an empty array.
                if (selectableFlags?.Count == 0 && (selectedFlags != null && selectedFlags.Length != 0))
                {
                    entity.SetAttributeValue("ATP_DocumentContentFlags", Array.Empty<string>());
                }

                // A separate list is edited so that removals do not disturb the loop over
                // selectedFlags inside RemoveAbandonedContentFlags.
                List<string> newSelectedFlags = selectedFlags?.ToList();

                RemoveAbandonedContentFlags(entity, selectableFlags, selectedFlags, newSelectedFlags);

                return linksValue;
            }

            return inputValue;
        }

        #endregion
    }
}
