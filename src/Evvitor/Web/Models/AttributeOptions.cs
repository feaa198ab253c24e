/*
 * Carries one settable string value, AttributePart, and nothing else.
 */
using System.Web;

namespace Evvitor.Web.Models
{
    public class AttributeOptions
    {
        public string AttributePart { get; set; }        
    }
}
