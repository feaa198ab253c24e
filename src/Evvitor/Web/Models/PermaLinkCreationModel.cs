/*
 * Carries only the requested permalink type as a free string.
 */
using System.Web;

namespace Evvitor.Web.Models
{
    public class PermaLinkCreationModel
    {
        public string LinkType { get; set; }
    }
}
