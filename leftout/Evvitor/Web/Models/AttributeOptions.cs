using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Web.Models
{
  /// <summary>
  /// Attribute view model
  /// </summary>
  public class AttributeOptions
  {
    /// <summary>
    /// Gets or sets the attribute part
    /// </summary>
    public string AttributePart { get; set; }
  }
}
