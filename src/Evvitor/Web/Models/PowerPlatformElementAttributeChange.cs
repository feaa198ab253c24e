/*
 * One attribute change: key, value and an optional language id, null when none is given.
 */
namespace Evvitor.Web.Models
{
    public class PowerPlatformElementAttributeChange
    {
        public string Key { get; set; }

        public int? Lcid { get; set; }

        public string Value { get; set; }
    }
}
