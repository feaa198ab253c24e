/*
 * Plain parameter set: expand, select and resource lists, facet and view names, language ids and a
 * root-path flag, without paging.
 */
namespace Evvitor.Web.Models
{
    public class DataV1QueryParameters
    {
        public string[] Expand { get; set; }
        public string Facet { get; set; }
        public bool IncludeRootPath { get; set; }
        public int[] Lcid { get; set; }
        public string[] Resources { get; set; }
        public string[] Select { get; set; }
        public string View { get; set; }
    }
}
