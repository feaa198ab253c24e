/*
 * Runs as a converter operation on document export template items only. It takes the first link of
 * the template file paths and parses that file for its content flags. It stores the result as the
 * template's available content flags. Unlike the attribute-change handler, it does not catch parse
 * errors and leaves the selected flags untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.Document.Importer;
using Evvitor.Plugin.Document.Utilities;

namespace Evvitor.Plugin.Document.ConverterOperations
{
    /// <summary>
    /// Reads the template file of a document export template and stores the content flags it offers
    /// as the available content flags of the template.
    /// 
    /// Example configuration:
    /// <remarks>
    /// <![CDATA[
    ///<CustomEntityOperation Name="Evvitor.Plugin.Document.ConverterOperations.UpdateDocumentContentFlags">
    ///not used.
    ///</CustomEntityOperation>
    /// ]]>
    /// </remarks>
    /// </summary>
    public class UpdateDocumentContentFlags : CustomEntityOperationBase
    {
        #region constructors *************************************************************

        public UpdateDocumentContentFlags(OperationSetting settings)
        {
        }

        #endregion

        #region methods ***************************************************

        /// <summary>
        /// Returns false for entities that are not items, for other entity types and for an empty
        /// template link. It returns true only after the available flags have been written.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var item = entity as IItem;
            if (item == null || entity.Type != "OTX_EvvitorDocumentExportTemplate")
            {
                return false;
            }
            // A missing attribute is replaced by an empty LinksValue, so it ends in the same
            // empty-link check below.
            var filePathes = item.GetAttributeValue<LinksValue>("ATP_TemplateFilePaths", CultureInfo.InvariantCulture) ??
                             new LinksValue();
            var filePath = filePathes.Links.FirstOrDefault();
            if (filePath.FileProtocolKey == null &&
                filePath.Locator == null &&
                filePath.Title == null &&
                filePath.MimeType == null
               )
            {
                return false;
            }
            // Exceptions from parsing are not caught here and reach the caller of Run.
            ICollection<string> selectedFlags = ParserUtility.ParseDocumentContentFlags(entity.Storage, filePath.ToString(),
                                                                                        CultureInfo.GetCultureInfo("en-US"));

            // The flags found replace the stored available flags in full; an empty result stores
            // an empty array.
            entity.SetAttributeValue("application/x-attribute.available-content-flags", selectedFlags?.ToArray());

            return true;
        }
        #endregion
    }
}
