/*
 * A group item that can carry a data service and a view service element in its XML; its default
 * text key is built by putting its own Key under Views.CustomData.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  public class CustomData : GroupItem
  {
    [XmlElement("DataService", Order = 10)]
    public DataService DataService { get; set; }

    [XmlIgnore]
    public override string DefaultTextKey
    {
      get
      {
        return $"Views.CustomData.{this.Key}";
      }
    }

    [XmlElement("ViewService", Order = 11)]
    public ViewService ViewService { get; set; }

  }
}
