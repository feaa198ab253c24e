using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Configuration;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services.CloudMailModels;
using Evvitor.Base.Framework.FrameworkServices.Services.MailModels;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    /// <summary>
    /// Mails built from the e-mail template items of a storage: the mail type names a template
    /// item (by its setting key, an origin key), whose subject, text and HTML attributes hold the
    /// localized template with placeholders such as [NAME], [TITLE], [TYPE] and [FROM]; callers add
    /// their own placeholders ([Link:Process], [MESSAGE], ...), which are computed only when the
    /// template uses them. Mails go out over SMTP (host, port and sender from the settings, else from
    /// system.net/mailSettings of the configuration); the queue messages for feedback participants
    /// are handed to the cloud mail service (appSetting EvvitorCloudMailServiceUrl).
    /// </summary>
    public class EmailBehaviour : BehaviourBase
    {
        #region Constants and Fields

        private const string EMAIL_ATTRIBUTE_TYPE = "ATX_PROFILE_EMAIL";
        private const string FIRST_NAME_ATTRIBUTE_TYPE = "ATX_FIRST_NAME";
        private const string LAST_NAME_ATTRIBUTE_TYPE = "ATX_LAST_NAME";

        /// <summary>
        /// Stored HTML templates may begin with an XML declaration, which is no part of the mail.
        /// </summary>
        private static readonly Regex XmlDeclaration = new Regex(@"^\s*<\?xml[^>]*\?>", RegexOptions.IgnoreCase);

        private EmailBehaviourSetting _settings;
        private string _subjectAttribute;
        private string _newFeedbackMailType;
        private string _changedFeedbackMailType;
        private string _participantMailType;
        private string _sender;
        private string _smtpHost;
        private int? _smtpPort;
        private bool? _smtpEnableSsl;

        #endregion

        #region Constructors and Destructors

        public EmailBehaviour(IContext context, EmailBehaviourSetting settings)
            : base(context)
        {
            // Without settings nothing is assigned, so IsEnabled stays false and no mail is sent.
            InitializeSettings(settings);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Mails are sent only when the setting "Enabled" is true.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// The attribute of a template item that holds the plain text template.
        /// </summary>
        public string MailTemplateAttribute { get; private set; }

        /// <summary>
        /// The attribute of a template item that holds the HTML template.
        /// </summary>
        public string MailTemplateHtmlAttribute { get; private set; }

        /// <summary>
        /// The configured mail types by key, ignoring case.
        /// </summary>
        public ReadOnlyDictionary<string, EmailType> Types => _settings?.Types;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The template item with the given origin key, looked up in the base context's storage
        /// when this context's storage has none; null for a blank key.
        /// </summary>
        public IItem GetTemplate(string settingKey)
        {
            if (string.IsNullOrWhiteSpace(settingKey) || Context == null)
            {
                return null;
            }

            var template = Context.Storage.LoadByOriginKey<IItem>(settingKey);
            if (template == null && Context.BaseContext != null)
            {
                template = Context.BaseContext.Storage.LoadByOriginKey<IItem>(settingKey);
            }

            return template;
        }

        /// <summary>
        /// Sends the mail of the given type to the entity itself (an invitation or a new user),
        /// read from its profile e-mail attribute. True once the mail was handed to the server.
        /// </summary>
        public bool PrepareAndSendEmail(string mailType, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, IEntity recipient)
        {
            if (recipient == null)
            {
                return false;
            }

            return PrepareAndSendEmail(ProxyBase.Get(Context, recipient), recipient, GetTemplate(GetMailType(mailType).SettingKey),
                additionalTextReplacements, recipient, null);
        }

        /// <summary>
        /// Sends the mail of the given type about the proxy's element to the user with the given
        /// origin key. An unknown mail type takes the default template.
        /// </summary>
        public bool PrepareAndSendEmail(ProxyBase proxy, string mailType, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, string recipientOriginKey)
        {
            return PrepareAndSendEmail(proxy, GetTemplate(GetMailType(mailType).SettingKey), additionalTextReplacements, recipientOriginKey);
        }

        /// <summary>
        /// Sends the given template about the proxy's element to the user with the given origin
        /// key. False without template, recipient or recipient address.
        /// </summary>
        public bool PrepareAndSendEmail(ProxyBase proxy, IItem template, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, string recipientOriginKey)
        {
            if (proxy == null)
            {
                return false;
            }

            return PrepareAndSendEmail(proxy, proxy.PrimaryEntity, template, additionalTextReplacements, LoadUser(recipientOriginKey), null);
        }

        /// <summary>
        /// Tells a user about a new or changed feedback action; the note of the change fills
        /// [MESSAGE] unless the caller gives its own. The culture chooses the template language.
        /// </summary>
        public bool PrepareAndSendFeedbackEmail(ProxyBase feedbackProxy, string recipientOriginKey, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements,
            bool isNewFeedbackAction, string changeNote, CultureInfo culture = null)
        {
            if (feedbackProxy == null)
            {
                return false;
            }

            var template = GetTemplate(GetMailType(isNewFeedbackAction ? _newFeedbackMailType : _changedFeedbackMailType).SettingKey);

            return PrepareAndSendEmail(feedbackProxy, feedbackProxy.PrimaryEntity, template, additionalTextReplacements, LoadUser(recipientOriginKey), culture, changeNote);
        }

        /// <summary>
        /// Hands the participant mail of a feedback action for one user to the queue of the cloud
        /// mail service, together with this installation's client credentials.
        /// </summary>
        public async Task SendQueueMessageToUsersAsync(ProxyBase feedbackProxy, IUser user, CultureInfo culture)
        {
            if (!IsEnabled || feedbackProxy == null || user == null)
            {
                return;
            }

            try
            {
                // Runs on its own task, so every failure, building the mail too, is logged here.
                var template = GetTemplate(GetMailType(_participantMailType).SettingKey);
                var mail = PrepareEmail(feedbackProxy, feedbackProxy.PrimaryEntity, template, null, user, culture);
                if (mail == null)
                {
                    return;
                }

                var serviceUrl = WebConfigurationManager.AppSettings["EvvitorCloudMailServiceUrl"];
                if (string.IsNullOrWhiteSpace(serviceUrl))
                {
                    throw new InvalidOperationException($"No cloud mail service is configured (EvvitorCloudMailServiceUrl); the mail to {mail.MailAddress} was not sent.");
                }

                var item = new CloudMailItem
                {
                    ClientId = WebConfigurationManager.AppSettings["EvvitorOpsServiceClientId"],
                    ClientSecret = WebConfigurationManager.AppSettings["EvvitorOpsServiceClientSecret"],
                    Data = new List<CloudMailData>
                    {
                        new CloudMailData
                        {
                            Subject = mail.Subject,
                            BodyHTML = mail.HtmlMessage,
                            BodyPlaintext = mail.PlainTextMessage,
                            Recipient = new CloudMailRecipient
                            {
                                EmailAddress = mail.MailAddress,
                                Name = mail.RecipientName,
                                PreferredDataCultureLCID = mail.PreferredCultureLcid
                            }
                        }
                    }
                };

                using (var client = new HttpClient())
                using (var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json"))
                {
                    var response = await client.PostAsync(serviceUrl, content).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"The cloud mail service answered {(int)response.StatusCode} {response.ReasonPhrase}; the mail to {mail.MailAddress} was not sent.");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, 0, "A feedback mail could not be handed to the cloud mail service.");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A placeholder given without brackets ("RELATEDELEMENTS") stands in the template in
        /// brackets like the others.
        /// </summary>
        private static string GetPlaceholder(string key) => key.StartsWith("[", StringComparison.Ordinal) ? key : "[" + key + "]";

        /// <summary>
        /// Fills the placeholders the text uses, the caller's first, so they win over the
        /// element's own ones; the element's values are HTML-encoded in HTML texts, the caller's
        /// are taken as they come (links and lists are HTML already). Attribute placeholders left
        /// ([AT_NAME], ...) take the element's attribute values.
        /// </summary>
        private static string Fill(string text, ProxyBase proxy, IDictionary<string, Func<CultureInfo, string>> ownReplacements,
            IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, CultureInfo culture, bool isHtml)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            if (isHtml)
            {
                text = XmlDeclaration.Replace(text, string.Empty);
            }

            // The caller's placeholders go first: a feature block keeps its literal key until it is
            // replaced, and the element's placeholders inside the kept content are filled after it.
            var replacements = new List<KeyValuePair<string, Func<CultureInfo, string>>>();
            if (additionalTextReplacements != null)
            {
                foreach (var replacement in additionalTextReplacements)
                {
                    replacements.Add(new KeyValuePair<string, Func<CultureInfo, string>>(GetPlaceholder(replacement.Key), replacement.Value));
                }
            }

            foreach (var replacement in ownReplacements)
            {
                replacements.Add(new KeyValuePair<string, Func<CultureInfo, string>>(replacement.Key,
                    isHtml ? c => WebUtility.HtmlEncode(replacement.Value(c)) : replacement.Value));
            }

            foreach (var replacement in replacements)
            {
                // Lazy values (perma links) are computed only for placeholders the text holds.
                if (text.IndexOf(replacement.Key, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                text = text.Replace(replacement.Key, replacement.Value?.Invoke(culture) ?? string.Empty);
            }

            return proxy != null && text.HasFormat() ? proxy.Format(culture, text) : text;
        }

        /// <summary>
        /// The configured mail type of the key; a blank or unknown key gives the default type.
        /// </summary>
        private EmailType GetMailType(string mailType)
        {
            if (string.IsNullOrWhiteSpace(mailType) || Types == null || !Types.TryGetValue(mailType, out var type))
            {
                return EmailType.Default;
            }

            return type;
        }

        /// <summary>
        /// "First Last" when both are set, else the entity's display name, else its address.
        /// </summary>
        private static string GetRecipientName(IEntity recipient, string address, CultureInfo culture)
        {
            var firstName = GetUserValue(recipient, FIRST_NAME_ATTRIBUTE_TYPE, culture);
            var lastName = GetUserValue(recipient, LAST_NAME_ATTRIBUTE_TYPE, culture);
            if (!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName))
            {
                return $"{firstName} {lastName}";
            }

            var displayName = recipient.GetDisplayName(culture);
            return string.IsNullOrWhiteSpace(displayName) ? address : displayName;
        }

        /// <summary>
        /// The template text in the culture, else in the context's default data culture.
        /// </summary>
        private string GetTemplateText(IItem template, string attribute, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(attribute))
            {
                return null;
            }

            var text = StorageUtility.GetAttributeValue<string>(template, attribute, culture);
            if (string.IsNullOrWhiteSpace(text) && Context?.DefaultDataCulture != null)
            {
                text = StorageUtility.GetAttributeValue<string>(template, attribute, Context.DefaultDataCulture);
            }

            return text;
        }

        /// <summary>
        /// Profile values are read invariant first, as they are written, then in the culture.
        /// </summary>
        private static string GetUserValue(IEntity entity, string attribute, CultureInfo culture)
        {
            var value = StorageUtility.GetAttributeValue<string>(entity, attribute, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(value) ? StorageUtility.GetAttributeValue<string>(entity, attribute, culture) : value;
        }

        /// <summary>
        /// The name of the user who causes the mail: "First Last", else the user service's name.
        /// </summary>
        private string GetSenderName(CultureInfo culture)
        {
            var userService = UserService;
            var user = userService?.CurrentUserEntity;
            var firstName = user == null ? null : GetUserValue(user, FIRST_NAME_ATTRIBUTE_TYPE, culture);
            var lastName = user == null ? null : GetUserValue(user, LAST_NAME_ATTRIBUTE_TYPE, culture);

            return !string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName) ? $"{firstName} {lastName}" : userService?.CurrentUserName;
        }

        private void InitializeSettings(EmailBehaviourSetting settings)
        {
            if (settings == null)
            {
                return;
            }

            _settings = settings;
            IsEnabled = settings.GetValueBool("Enabled");
            MailTemplateAttribute = GetValue(settings, "TemplateAttribute", "ATX_ACCOUNT_EMAIL_TEMPLATE");
            MailTemplateHtmlAttribute = GetValue(settings, "TemplateHtmlAttribute", "ATX_ACCOUNT_EMAIL_TEMPLATE_HTML");
            _subjectAttribute = GetValue(settings, "SubjectAttribute", "AT_NAME");
            _newFeedbackMailType = GetValue(settings, "NewFeedbackActionMailType", "NewFeedbackAction");
            _changedFeedbackMailType = GetValue(settings, "ChangedFeedbackActionMailType", "ChangedFeedbackAction");
            _participantMailType = GetValue(settings, "FeedbackActionParticipantMailType", "FeedbackActionParticipant");
            _sender = GetValue(settings, "Sender", null);
            _smtpHost = GetValue(settings, "SmtpHost", null);
            _smtpPort = settings.TryGetValue("SmtpPort", out var port) && int.TryParse(port.Value, out var portNumber) ? portNumber : (int?)null;
            _smtpEnableSsl = settings.TryGetValue("SmtpEnableSsl", out var ssl) && !string.IsNullOrWhiteSpace(ssl.Value) ? ssl.ValueToBool() : (bool?)null;
        }

        private static string GetValue(EmailBehaviourSetting settings, string name, string defaultValue)
        {
            return settings.TryGetValue(name, out var setting) && !string.IsNullOrWhiteSpace(setting.Value) ? setting.Value : defaultValue;
        }

        private IUser LoadUser(string originKey)
        {
            return string.IsNullOrWhiteSpace(originKey) || Context == null ? null : Context.Storage.LoadByOriginKey<IUser>(originKey);
        }

        /// <summary>
        /// Builds the mail of the template for the recipient in the culture (the current data
        /// culture when none is given); null when the recipient has no address or the template no
        /// text. A message given fills [MESSAGE].
        /// </summary>
        private BaseMail PrepareEmail(ProxyBase proxy, IEntity subject, IItem template, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements,
            IEntity recipient, CultureInfo culture, string message = null)
        {
            if (template == null || recipient == null)
            {
                return null;
            }

            culture = culture ?? ExternalServices.GetDataCulture();
            var address = GetUserValue(recipient, EMAIL_ATTRIBUTE_TYPE, culture);
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            var recipientName = GetRecipientName(recipient, address, culture);
            var ownReplacements = new Dictionary<string, Func<CultureInfo, string>>
            {
                ["[NAME]"] = _ => recipientName,
                ["[TITLE]"] = c => proxy?.GetName(null, false, c) ?? subject?.GetDisplayName(c),
                ["[TYPE]"] = c => proxy?.ElementType?.GetLocalizedDisplayName(Context.Storage, c, CultureVariant.Standard, null),
                ["[FROM]"] = GetSenderName
            };
            if (message != null)
            {
                ownReplacements["[MESSAGE]"] = _ => message;
            }

            var text = Fill(GetTemplateText(template, MailTemplateAttribute, culture), proxy, ownReplacements, additionalTextReplacements, culture, false);
            var html = Fill(GetTemplateText(template, MailTemplateHtmlAttribute, culture), proxy, ownReplacements, additionalTextReplacements, culture, true);
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(html))
            {
                return null;
            }

            var subjectText = Fill(GetTemplateText(template, _subjectAttribute, culture), proxy, ownReplacements, additionalTextReplacements, culture, false);

            return new BaseMail(recipientName, address, subjectText?.Trim(), text, html, culture.LCID);
        }

        private bool PrepareAndSendEmail(ProxyBase proxy, IEntity subject, IItem template, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements,
            IEntity recipient, CultureInfo culture, string message = null)
        {
            if (!IsEnabled)
            {
                return false;
            }

            var mail = PrepareEmail(proxy, subject, template, additionalTextReplacements, recipient, culture, message);
            return mail != null && Send(mail);
        }

        /// <summary>
        /// Sends the mail over SMTP with the plain text and the HTML as alternative views. Failures
        /// are logged and give false.
        /// </summary>
        private bool Send(BaseMail mail)
        {
            try
            {
                // The parameterless client and message take host, port, credentials and sender from
                // system.net/mailSettings; the behaviour's settings win over them.
                using (var client = new SmtpClient())
                using (var message = new MailMessage())
                {
                    if (!string.IsNullOrWhiteSpace(_smtpHost))
                    {
                        client.Host = _smtpHost;
                    }

                    if (_smtpPort.HasValue)
                    {
                        client.Port = _smtpPort.Value;
                    }

                    if (_smtpEnableSsl.HasValue)
                    {
                        client.EnableSsl = _smtpEnableSsl.Value;
                    }

                    if (!string.IsNullOrWhiteSpace(_sender))
                    {
                        message.From = new MailAddress(_sender);
                    }

                    message.To.Add(new MailAddress(mail.MailAddress, mail.RecipientName));
                    message.Subject = mail.Subject;
                    message.SubjectEncoding = Encoding.UTF8;

                    // Both texts go as alternative views, the plain text first; the HTML carries
                    // its inline resources.
                    if (!string.IsNullOrWhiteSpace(mail.PlainTextMessage))
                    {
                        message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(mail.PlainTextMessage, Encoding.UTF8, MediaTypeNames.Text.Plain));
                    }

                    if (!string.IsNullOrWhiteSpace(mail.HtmlMessage))
                    {
                        var htmlView = AlternateView.CreateAlternateViewFromString(mail.HtmlMessage, Encoding.UTF8, MediaTypeNames.Text.Html);
                        foreach (var (contentId, mediaType, data) in mail.Resources)
                        {
                            htmlView.LinkedResources.Add(new LinkedResource(new System.IO.MemoryStream(data), mediaType) { ContentId = contentId });
                        }

                        message.AlternateViews.Add(htmlView);
                    }

                    client.Send(message);
                }

                return true;
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, 0, $"The mail to {mail.MailAddress} could not be sent.");
                return false;
            }
        }

        #endregion
    }
}
