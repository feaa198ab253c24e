/*
 * Event object carrying the name of a content tab; the name is stored without any check, null
 * included.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Events
{
    public class SwitchContentTabEvent
    {
        public SwitchContentTabEvent(string tabName)
        {
            TabName = tabName;
        }
        public string TabName { get; set; }
    }
}
