/*
 * Holds the message text, an optional link title and URL, a delay and a notification type for one
 * client notification; the constructor only copies its arguments into settable properties.
 */
namespace Evvitor.Base.WebUtilities
{
  public class ClientNotificationInfo
  {
    public ClientNotificationInfo(string messageText, string linkTitle, string linkUrl, int delay, NotificationType type)
    {
      MessageText = messageText;
      LinkTitle = linkTitle;
      LinkUrl = linkUrl;
      Delay = delay;
      Type = type;
    }
    public int Delay { get; set; }

    public string LinkTitle { get; set; }

    public string LinkUrl { get; set; }

    public string MessageText { get; set; }

    public NotificationType Type { get; set; }
  }
}
