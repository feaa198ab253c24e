/*
 * A configurable group item whose default text key is its Key under Views.DataService, and which
 * resolves the registered ICustomDataService whose Key equals its own.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Services;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  public class DataService : ConfigurableGroupItem
  {
    [XmlIgnore]
    public override string DefaultTextKey
    {
      get
      {
        return $"Views.DataService.{this.Key}";
      }

    }

    public ICustomDataService GetService()
    {
      return ServiceLocator.Current.GetService<ICustomDataService>(d => d.Key == this.Key);
    }
  }
}
