using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Services.MailModels
{
    /// <summary>
    /// Message with one recipient, carrying both plain-text and HTML bodies and the recipient's
    /// preferred culture as an LCID.
    /// </summary>
    public class BaseMail
    {
        public BaseMail(string recipientName, string mailAddress, string subject, string plainTextMessage,
            string htmlMessage, int preferredCultureLcid)
        {
            RecipientName = recipientName;
            MailAddress = mailAddress;
            Subject = subject;
            PlainTextMessage = plainTextMessage;
            HtmlMessage = htmlMessage;
            PreferredCultureLcid = preferredCultureLcid;
        }

        /// <summary>
        /// The resources to attach to this mail. The string parameter is the content name, the second string parameter is media type, byte[] the actual content.
        /// </summary>
        public List<(string, string, byte[])> Resources { get; set; } = new List<(string, string, byte[])>();

        public string HtmlMessage { get; set; }

        public string MailAddress { get; set; }

        public string PlainTextMessage { get; set; }

        public int PreferredCultureLcid { get; set; }

        public string RecipientName { get; set; }

        public string Subject { get; set; }
    }
}
