/*
 * A configurable group item whose localization key is built from its Key, for example
 * "Views.DynamicContent.News" for Key "News", and whose service is found among registered dynamic
 * content services by matching ServiceKey.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public class DynamicContent : ConfigurableGroupItem
    {
        [XmlIgnore]
        public override string DefaultTextKey
        {
            get
            {
                return string.Format("Views.DynamicContent.{0}", Key);
            }
        }

        [XmlAttribute("Service")]
        public string ServiceKey { get; set; }

        public IDynamicContentService GetService()
        {
            return ServiceLocator.Current.GetService<IDynamicContentService>(d => d.Key == ServiceKey);
        }
    }
}
