/*
 * Root XML element listing scanner configurations in document order. Each Configuration child
 * element becomes one entry, and the required license is fixed to "ws" in code rather than read
 * from or written to XML.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.WorkshopScanner
{
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3"), XmlRoot("Configurations", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true), DotNetFrameworkXmlSerializer(true)]
    public class Configurations : IRequiredLicense
    {
        [XmlIgnore]
        public string RequiredLicense => "ws";
        [XmlElement("Configuration", Order = 0)]
        public List<Configuration> OrderedConfigurations { get; } = new List<Configuration>();
    }
}
