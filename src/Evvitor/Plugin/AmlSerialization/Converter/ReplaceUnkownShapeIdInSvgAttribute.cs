/*
 * Rewrites shape-id references in a diagram's fixed rendered-SVG attributes so that a reference
 * whose GUID names no shape in the diagram's storage gets a "RenderInternKey_"-prefixed id. Both
 * Run overloads lead into PerformConversion. One handles a single diagram entity, and the other
 * handles every diagram found in a storage. Each returns true only when at least one reference was
 * actually replaced.
 */
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Replaces all unknown shape ids in the rendered svg fixed attribute content with an written out shape id when shape isn't in storage.
    /// </summary>
    public class ReplaceUnkownShapeIdInSvgAttribute : CustomOperationBase
    {
        #region constants

        /// <summary>
        /// Name of the capture group read from each DataPzShapeRegex match, so it has to equal the
        /// group name that regex defines.
        /// </summary>
        private const string REGEX_GROUP_GUID = "Guid";

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplaceUnkownShapeIdInSvgAttribute"/> class.
        /// </summary>
        /// <param name="settings">
        /// (Optional) The operation settings.
        /// </param>
        public ReplaceUnkownShapeIdInSvgAttribute(AmlOperationSetting settings)
        {
        }

        #endregion

        #region operations

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Entities that are not diagrams are left untouched and reported as unchanged.
            if (!(context is IDiagram diagram))
            {
                return false;
            }

            return PerformConversion(diagram);
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if(context == null)
            {
                return false;
            }

            var result = false;

            // The loop keeps going after a success instead of stopping at the first true result,
            // so every diagram in the storage is converted.
            foreach (var diagram in StorageFindEntitiesUtility.GetAllDiagrams(context).OfType<IDiagram>())
            {
                if (PerformConversion(diagram))
                {
                    result = true;
                }
            }

            return result;
        }

        private bool PerformConversion(IDiagram diagram)
        {
            var result = false;
            var guidShapeRegex = new DataPzShapeRegex();

            // Only attributes of the fixed rendered-SVG type are examined, and each one is read
            // and written per culture.
            foreach (var iattribute in diagram.GetAttributes(StorageUtility.YieldThis<string>("application/x-attribute.rendered-svg.related.Fixed")))
            {
                var svgFixedContent = diagram.GetStringFromFileRelatedAttribute(iattribute.Type, iattribute.Culture);

                // Empty content, and content with no match, is skipped, so those attributes are
                // never written back.
                if (!string.IsNullOrEmpty(svgFixedContent) && guidShapeRegex.IsMatch(svgFixedContent))
                {
                    svgFixedContent = guidShapeRegex.Replace(svgFixedContent, match =>
                    {
                        var orignialMatchValue = match.Value;
                        // If the group did not capture, the GUID is empty and the original match
                        // is kept.
                        var shapeGuid = match.Groups[REGEX_GROUP_GUID]?.Value;

                        // For example, a match with GUID G is rewritten to
                        // data-pz-shape-id="RenderInternKey_G" only if LoadByOriginKey<IShape>(G)
                        // returns null; if the shape loads, the original text stays.
                        if (!string.IsNullOrWhiteSpace(shapeGuid) && diagram.Storage.LoadByOriginKey<IShape>(shapeGuid) == null)
                        {
                            // The captured local records that at least one real replacement
                            // happened, which becomes the method's return value.
                            result = true;
                            return "data-pz-shape-id=\"RenderInternKey_" + shapeGuid + "\"";
                        }

                        return orignialMatchValue;
                    });

                    // The content is written back whenever the regex matched, even when every
                    // match kept its text; the return value reflects only actual replacements.
                    diagram.SetStringToFileRelatedAttribute(iattribute.Type, iattribute.Culture, svgFixedContent, "svg");
                }
            }

            return result;
        }

        #endregion
    }
}
