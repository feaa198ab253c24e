/*
 * Like the V1 data parameters but without facet and view: expand, select, resources, languages and
 * a root-path flag.
 */
namespace Evvitor.Web.Models
{
    public class SelectionInfoV1QueryParameters
    {
        public string[] Expand { get; set; }
        public bool IncludeRootPath { get; set; }
        public int[] Lcid { get; set; }
        public string[] Resources { get; set; }
        public string[] Select { get; set; }
    }
}
