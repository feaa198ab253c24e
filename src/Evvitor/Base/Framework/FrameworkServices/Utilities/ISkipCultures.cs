using Evvitor.Base.Framework.Configuration;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  /// Defines cultureinfos that are not able to be translated.
  /// </summary>
  public interface ISkipCultures
  {
    /// <summary>
    /// Culture names that are skipped during translation.
    /// </summary>
    IEnumerable<string> SkipCultures { get; }
  }
}
