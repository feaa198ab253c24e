namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.ComponentModel;
  using System.Xml.Serialization;

  using Evvitor.Base.Framework.Services;
  using Evvitor.Base.Framework.Services.ContextService;

  public class FileProtocolSetting : ProviderSetting<IFileProtocol>, ILocalizedDisplayName {
    private const String NS = "Evvitor.Base.Framework.FrameworkServices.Services";

    private IFileProtocol _instance;

    [XmlAttribute]
    public String Key { get; set; }

    [XmlAttribute("ShowInDialog"), DefaultValue(false)]
    public Boolean ShowInDialog { get; set; }

    [XmlAttribute("IsSingleton"), DefaultValue(false)]
    public Boolean IsSingleton { get; set; }

    /// <summary>
    /// A singleton protocol has one instance (its folders and files), made on first use; any other
    /// protocol a new one on each call.
    /// </summary>
    public new IFileProtocol GetInstance(IContext context = null) {
      return this.IsSingleton ? this._instance ??= base.GetInstance(context) : base.GetInstance(context);
    }

    public String TextKey {
      // Localization key built from the protocol key, for example "FileProtocol.share".
      get { return $"FileProtocol.{this.Key}"; }
    }

    protected override String DefaultNamespace {
      get { return NS; }
    }
  }
}
