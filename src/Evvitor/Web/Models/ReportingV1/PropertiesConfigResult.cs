/*
 * Holds property display settings as three nested string-keyed dictionaries, going from
 * FacetTypeConfig to ElementTypeConfig to PropertyConfig. Each level starts as an empty
 * dictionary, so a new instance serializes as empty objects rather than nulls, and lookups on it
 * find nothing instead of failing on null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evvitor.Web.Models.ReportingV1
{
    public class PropertiesConfigResult
    {
        public class ElementTypeConfig
        {
            public Dictionary<string, PropertyConfig> PropertyConfigs { get; set; } = new Dictionary<string, PropertyConfig>();
        }

        public class FacetTypeConfig
        {
            public Dictionary<string, ElementTypeConfig> ElementTypeConfigs { get; set; } = new Dictionary<string, ElementTypeConfig>();
        }

        public class PropertyConfig
        {
            public string DetailContentCategoryKey { get; set; }
            public string DetailContentGroupKey { get; set; }
            /// <summary>
            /// Nullable so that "no ordering given" can be told apart from an ordering of zero.
            /// </summary>
            public int? DetailContentOrdering { get; set; }

            /// <summary>
            /// Json.NET skips this property, so server code can use it but it never appears in the
            /// serialized output.
            /// </summary>
            [JsonIgnore]
            public string DetailContentPropertyAttributeKey { get; set; }

            public string DetailContentShortKey { get; set; }
            public bool IsDetailContent { get; set; }
            public bool IsEditorDetailContent { get; set; }
            public bool IsImage { get; set; }
            public bool IsViewerDetailContent { get; set; }
            public int? MaximumTextLength { get; set; }
            public int? NumberOfDecimalPlaces { get; set; }
        }

        public Dictionary<string, FacetTypeConfig> FacetTypeConfigs { get; set; } = new Dictionary<string, FacetTypeConfig>();
    }
}
