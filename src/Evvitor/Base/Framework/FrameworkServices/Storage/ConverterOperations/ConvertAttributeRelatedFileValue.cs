using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Applies the given regex-to-pattern replacement to the file related value of diagram attributes.
    /// </summary>
    internal class ConvertAttributeRelatedFileValue : ConvertAttributeValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConvertAttributeRelatedFileValue"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public ConvertAttributeRelatedFileValue(StorageConverter.OperationSetting settings) :
            base(settings)
        {
        }

        /// <summary>
        /// Replaces the value.
        /// </summary>
        /// <param name="result">if set to <c>true</c> [result].</param>
        /// <param name="attr">The attribute.</param>
        /// <param name="searchRegex">The regex.</param>
        /// <param name="replacePattern">The replace pattern.</param>
        protected override bool ReplaceValue(bool result, IAttribute attr, Regex searchRegex, string replacePattern)
        {
            // Diagrams are handled through their file related value; the attribute value itself is
            // not replaced here.
            var rfValue = DiagramHelper.GetStringFromFileRelatedAttribute(attr.Entity as IDiagram, attr.Type, attr.Culture);
            if (!string.IsNullOrWhiteSpace(rfValue))
            {
                var substituedRfValue = searchRegex.Replace(rfValue, replacePattern);
                // Only an actual change is written back and reported, so an unchanged file keeps
                // the incoming result.
                if (!rfValue.Equals(substituedRfValue))
                {
                    // The value is always stored as "svg", whatever the attribute type.
                    DiagramHelper.SetStringToFileRelatedAttribute(attr.Entity as IDiagram, attr.Type, attr.Culture, substituedRfValue, "svg");

                    result = true;
                }
            }
            return result;
        }
    }
}
