/*
 * Localizes resource names of the form _Culture_ followed by a number, treating the number as a
 * Windows culture identifier and returning the native name of that culture's parent; any other
 * name gives null.
 */
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using SBF = Evvitor.Base.Framework;
using SWI = Evvitor.Web.Interfaces;

namespace Evvitor.Web.Services
{
  public class CultureResourceService : SWI.IResourceService, SBF.Services.IService
  {
    public int Sequence
    {
      get
      {
        return 1;
      }
    }

    public string ServiceName
    {
      get
      {
        return "Culture Resource Service";
      }
    }

    public string Localize(IContext context, string name, CultureInfo culture)
    {
      // The prefix match ignores case, so _culture_1033 is handled the same way.
      if (!string.IsNullOrWhiteSpace(name) && name.StartsWith("_Culture_", StringComparison.InvariantCultureIgnoreCase))
      {
        var cultureName = name.Substring("_Culture_".Length);
        // Example: _Culture_1033 gives culture en-US, whose parent en has the native name English.
        // A numeric suffix that is not a supported culture id makes the CultureInfo constructor
        // throw instead of returning null.
        if (cultureName.Length > 0 && int.TryParse(cultureName, out var cultureId))
        {
          var cultureInfo = new CultureInfo(cultureId);
          return string.Format("{0}", cultureInfo.Parent.NativeName);
        }
      }
      return null;
    }
  }
}
