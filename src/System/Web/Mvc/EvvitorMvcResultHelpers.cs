using System.Web.Mvc;
using ActionResults = Evvitor.Web.Interfaces.ActionResults.XmlActionResult;
using ExternalServices = Evvitor.Base.Framework.FrameworkServices.ExternalServices;
using XDocument = System.Xml.Linq.XDocument;

namespace System.Web.Mvc
{
  /// <summary>
  /// Extensions for Evvitor specific results.
  /// </summary>
  public static class EvvitorMvcResultHelpers
  {
    /// <summary>
    /// Returns a XmlActionResult for the Xml action.
    /// </summary>
    /// <param name="controller">The controller.</param>
    /// <param name="o">The object to serialize to xml.</param>
    /// <returns>The Xml result.</returns>
    public static ActionResults Xml(this Controller controller, object o)
    {
      // The serializer output must be well-formed XML; XDocument.Parse throws an XmlException
      // otherwise.
      return new ActionResults(XDocument.Parse(ExternalServices.Serializer.Serialize(o)));
    }
  }
}
