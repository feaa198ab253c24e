/*
 * Defines an XML-configured mention, meaning a trigger character plus key that resolves to a
 * mention provider, and the candidate it produces, whose anchor markup is prebuilt with every
 * value HTML-encoded.
 */
using System.Net;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Editor
{
  public class Mention : ProviderSetting<IMentionProvider>
  {
    private const string NS = "Evvitor.Base.Framework.MentionProviders";

    /// <summary>
    /// The begin character(s) that trigger(s) the mentions to occur in the text editor.
    /// </summary>
    [XmlAttribute("Character")]
    public string Character { get; set; }

    /// <summary>
    /// Not serialized; TextEditor.Storage sets it to the storage's context.
    /// </summary>
    [XmlIgnore]
    public IContext Context { get; internal set; }

    [XmlAttribute("Key")]
    public string Key { get; set; }

    protected override string DefaultNamespace => NS;
  }

  public class MentionCandidate
  {
    private readonly Mention _mention;

    /// <summary>
    /// The mention must not be null, since its Key is read while building Html. Html is computed
    /// once here, and an img element is included only when ImageUrl is not blank.
    /// </summary>
    public MentionCandidate(Mention mention, string key, string title, string description, string url, string imageUrl)
    {
      _mention = mention;
      Key = key;
      Title = title;
      Description = description;
      Url = url;
      ImageUrl = imageUrl;
      Html =
        $@"<a pz-mention-candidate-key=""{WebUtility.HtmlEncode(Key)}"" pz-mention-key=""{WebUtility.HtmlEncode(_mention.Key)}"" href=""{WebUtility.HtmlEncode(Url)}"" title=""{WebUtility.HtmlEncode(Description)}"">" +
        $@"{(string.IsNullOrWhiteSpace(ImageUrl) ? string.Empty : $@"<img src=""{WebUtility.HtmlEncode(ImageUrl)}""/>")}{WebUtility.HtmlEncode(Title)}</a>";
    }

    public string Description { get; private set; }

    public string Html { get; set; }

    public string ImageUrl { get; private set; }

    public string Key { get; private set; }

    public string Title { get; private set; }

    public string Url { get; private set; }
  }
}
