/*
 * Specializes EnumSelectionFilter for the HttpVerbs enum, adding no members of its own.
 */
using System.Net.Http;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class HttpMethodSelectionFilter : EnumSelectionFilter<HttpVerbs>
    {
    }
}
