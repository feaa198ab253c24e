/*
 * Holds one mail message as data: an HTML body, a plain-text body, a single recipient and a
 * subject.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Services.CloudMailModels
{
    public class CloudMailData
    {
        public string BodyHTML { get; set; }

        public string BodyPlaintext { get; set; }

        public CloudMailRecipient Recipient { get; set; }

        public string Subject { get; set; }
    }
}
