/*
 * Carries the switches that control how much each reporting element expands, copying them from a
 * template when one is given.
 */
using Newtonsoft.Json;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Web.Models.ReportingV1
{
    public class Options
    {
        /// <summary>
        /// A null template leaves every option at its default; otherwise all six properties are
        /// copied, HierarchyToken by reference.
        /// </summary>
        public Options(Options template = null)
        {
            if (template != null)
            {
                ExpandContentElements = template.ExpandContentElements;
                ExpandRelatedElements = template.ExpandRelatedElements;
                HierarchyToken = template.HierarchyToken;
                LastVersionsOnly = template.LastVersionsOnly;
                MasterVariantOnly = template.MasterVariantOnly;
                ImageFileHandling = template.ImageFileHandling;
            }
        }

        public bool ExpandContentElements { get; set; }

        public bool ExpandRelatedElements { get; set; }

        /// <summary>
        /// Excluded from JSON. Element fills its hierarchy fields only when this token is set.
        /// </summary>
        [JsonIgnore]
        public ContextToken HierarchyToken { get; set; }
        
        public ImageFileHandling ImageFileHandling { get; set; }

        public bool LastVersionsOnly { get; set; }

        public bool MasterVariantOnly { get; set; }
    }
}
