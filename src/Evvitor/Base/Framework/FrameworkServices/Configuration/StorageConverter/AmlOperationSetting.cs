using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
#pragma warning disable 1591

    /// <summary>
    /// Resolves the operations of the AML import converters, looking in the AML converter
    /// namespace by default. The operations take the storage's context and this setting.
    /// </summary>
    public class AmlOperationSetting : OperationSetting
    {
        [XmlIgnore]
        protected override string DefaultNamespace => "Evvitor.Plugin.AmlSerialization.Converter";
    }
#pragma warning restore 1591
}
