/*
 * Maps string parameter names to string values for automation requests.
 */
using System.Collections.Generic;
using System.Web;

namespace Evvitor.Web.Models.AutomationV1
{
    public class AutomationParameters : Dictionary<string, string>
    {
    }
}
