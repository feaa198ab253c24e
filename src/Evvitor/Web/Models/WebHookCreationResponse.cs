/*
 * Response pair for a created web hook: its id and URL.
 */
namespace Evvitor.Web.Models
{
    public class WebHookCreationResponse
    {
        public string Id { get; set; }

        public string Url { get; set; }
    }
}
