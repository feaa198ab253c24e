/*
 * Data query parameters as in version 1, plus filter, ordering, a page selection key and paging.
 */
using System.Web;

namespace Evvitor.Web.Models
{
    public class DataV2QueryParameters
    {
        public string[] Expand { get; set; }
        public string Facet { get; set; }
        public string Filter { get; set; }
        public bool IncludeRootPath { get; set; }
        public int[] Lcid { get; set; }
        public string OrderBy { get; set; }
        public string PageSelectionKey { get; set; }
        /// <summary>
        /// Initializers give page 1 and 50 items per page when no value is supplied.
        /// </summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
        public string[] Resources { get; set; }
        public string[] Select { get; set; }
        public string View { get; set; }
    }
}
