namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.ComponentModel;
  using System.Xml.Serialization;

  using Evvitor.Base.Framework.Services;

  public class FileProtocolSetting : ProviderSetting<IFileProtocol>, ILocalizedDisplayName {
    private const String NS = "Evvitor.Base.Framework.FrameworkServices.Services";

    [XmlAttribute]
    public String Key { get; set; }

    [XmlAttribute("ShowInDialog"), DefaultValue(false)]
    public Boolean ShowInDialog { get; set; }

    [XmlAttribute("IsSingleton"), DefaultValue(false)]
    public Boolean IsSingleton { get; set; }

    public String TextKey {
      // Localization key built from the protocol key, for example "FileProtocol.share".
      get { return $"FileProtocol.{this.Key}"; }
    }

    protected override String DefaultNamespace {
      get { return NS; }
    }
  }
}
