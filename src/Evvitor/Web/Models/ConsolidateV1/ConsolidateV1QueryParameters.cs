/*
 * Query parameters holding only the requested view name.
 */
namespace Evvitor.Web.Models.ConsolidateV1
{
    public class ConsolidateV1QueryParameters
    {
        public string View { get; set; }
    }
}
