using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services.MailModels;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// Sends the storage's e-mails. A mail type (configured in the behaviour setting) names the
	/// settings key of an e-mail template item (OTX_SYSSETTING_EMAIL_TEMPLATE); the template's text
	/// and HTML attributes are filled per recipient: its placeholders ([NAME], [TITLE], [FROM],
	/// [MESSAGE] and the caller's own) are replaced in the recipient's culture. The mail goes out
	/// through the SMTP settings of the application's configuration (system.net/mailSettings).
	/// </summary>
	public class EmailBehaviour : BehaviourBase
	{
		private const string MAIL_TYPE_ATTRIBUTE = "application/x-attribute.release-cycle.mail-type";
		private const string TEMPLATE_ITEM_TYPE = "OTX_SYSSETTING_EMAIL_TEMPLATE";
		private const string FEEDBACK_CREATED_MAIL_TYPE = "FeedbackActionCreated";
		private const string FEEDBACK_CHANGED_MAIL_TYPE = "FeedbackActionChanged";

		private readonly EmailBehaviourSetting _settings;

		public EmailBehaviour(IContext context, EmailBehaviourSetting settings) : base(context)
		{
			_settings = settings ?? new EmailBehaviourSetting();
		}

		/// <summary>
		/// Mail delivery is set up when the configuration names an SMTP host or a pickup directory.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				var smtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
				if (smtp == null) return false;
				return smtp.DeliveryMethod == SmtpDeliveryMethod.Network
					? !string.IsNullOrWhiteSpace(smtp.Network?.Host)
					: !string.IsNullOrWhiteSpace(smtp.SpecifiedPickupDirectory?.PickupDirectoryLocation) || smtp.DeliveryMethod == SmtpDeliveryMethod.PickupDirectoryFromIis;
			}
		}

		/// <summary>
		/// The template attribute holding the plain-text mail.
		/// </summary>
		public string MailTemplateAttribute => "ATX_ACCOUNT_EMAIL_TEMPLATE";

		/// <summary>
		/// The template attribute holding the HTML mail.
		/// </summary>
		public string MailTemplateHtmlAttribute => "ATX_ACCOUNT_EMAIL_TEMPLATE_HTML";

		public ReadOnlyDictionary<string, EmailType> Types => _settings.Types;

		/// <summary>
		/// The template item of a mail type, or of a template key when no mail type has that key; a
		/// template missing from this storage is looked up in the base context's storage.
		/// </summary>
		public IItem GetTemplate(string mailTypeOrTemplateKey)
		{
			if (string.IsNullOrWhiteSpace(mailTypeOrTemplateKey)) return null;

			var key = Types.TryGetValue(mailTypeOrTemplateKey, out var mailType) ? mailType.SettingKey : mailTypeOrTemplateKey;
			var context = Context;
			if (context == null) return null;

			return context.Storage.LoadByOriginKey<IItem>(key) ?? context.BaseContext?.Storage.LoadByOriginKey<IItem>(key);
		}

		/// <summary>
		/// Sends the mail of a mail type about the proxy's entity to one user; an unknown mail type
		/// uses the default type.
		/// </summary>
		public bool PrepareAndSendEmail(ProxyBase proxy, string mailType, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, string recipientOriginKey)
		{
			var template = GetTemplate(mailType) ?? GetTemplate(EmailType.Default.Key);
			return PrepareAndSendEmail(proxy, template, additionalTextReplacements, recipientOriginKey);
		}

		/// <summary>
		/// Sends a template, or the template of a settings item's mail type (a task's settings
		/// object), about the proxy's entity to one user.
		/// </summary>
		public bool PrepareAndSendEmail(ProxyBase proxy, IItem templateOrSettings, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, string recipientOriginKey)
		{
			if (templateOrSettings == null || string.IsNullOrWhiteSpace(recipientOriginKey)) return false;

			var template = templateOrSettings.Type == TEMPLATE_ITEM_TYPE
				? templateOrSettings
				: GetTemplate(templateOrSettings.GetAttributeValue<string>(MAIL_TYPE_ATTRIBUTE, CultureInfo.InvariantCulture) ?? EmailType.Default.Key);
			var recipient = Context?.Storage.LoadByOriginKey<IEntity>(recipientOriginKey);

			return Send(template, proxy, additionalTextReplacements, recipient, null);
		}

		/// <summary>
		/// Sends the mail of a mail type (or template key) to a user or an invitation.
		/// </summary>
		public bool PrepareAndSendEmail(string mailType, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, IEntity recipient)
		{
			return Send(GetTemplate(mailType), null, additionalTextReplacements, recipient, null);
		}

		/// <summary>
		/// Tells one user about a new or changed feedback action; the change note fills [MESSAGE].
		/// </summary>
		public bool PrepareAndSendFeedbackEmail(ProxyBase feedbackProxy, string recipientOriginKey, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, bool isNew, string changeNote, CultureInfo culture = null)
		{
			if (feedbackProxy == null || string.IsNullOrWhiteSpace(recipientOriginKey)) return false;

			var replacements = additionalTextReplacements == null
				? new Dictionary<string, Func<CultureInfo, string>>()
				: new Dictionary<string, Func<CultureInfo, string>>(additionalTextReplacements);
			replacements["[MESSAGE]"] = _ => changeNote;

			var template = GetTemplate(isNew ? FEEDBACK_CREATED_MAIL_TYPE : FEEDBACK_CHANGED_MAIL_TYPE) ?? GetTemplate(EmailType.Default.Key);
			var recipient = Context?.Storage.LoadByOriginKey<IEntity>(recipientOriginKey);

			return Send(template, feedbackProxy, replacements, recipient, culture);
		}

		/// <summary>
		/// Sends the feedback mail to a participant in the background.
		/// </summary>
		public Task SendQueueMessageToUsersAsync(ProxyBase feedbackProxy, IUser user, CultureInfo culture)
		{
			return Task.Run(() => PrepareAndSendFeedbackEmail(feedbackProxy, user?.OriginKey, null, false, null, culture));
		}

		private bool Send(IItem template, ProxyBase proxy, IDictionary<string, Func<CultureInfo, string>> additionalTextReplacements, IEntity recipient, CultureInfo culture)
		{
			if (template == null || recipient == null || !IsEnabled) return false;

			var address = StorageUtility.GetAttributeValue<string>(recipient, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture);
			if (string.IsNullOrWhiteSpace(address)) return false;

			culture = culture ?? Context?.DefaultDataCulture ?? ExternalServices.GetDataCulture();
			var recipientName = string.Join(" ", new[] { "ATX_FIRST_NAME", "ATX_LAST_NAME" }
				.Select(a => StorageUtility.GetAttributeValue<string>(recipient, a, culture))
				.Where(n => !string.IsNullOrWhiteSpace(n)));
			var sender = Context?.Storage.CurrentUserEntity;

			var replacements = new Dictionary<string, Func<CultureInfo, string>>
			{
				["[NAME]"] = _ => recipientName,
				["[TITLE]"] = c => proxy == null ? null : StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_NAME", c),
				["[FROM]"] = c => sender == null ? null : StorageUtility.GetAttributeValue<string>(sender, "AT_NAME", c),
			};
			if (additionalTextReplacements != null)
			{
				foreach (var replacement in additionalTextReplacements)
				{
					replacements[replacement.Key] = replacement.Value;
				}
			}

			var mail = new BaseMail(recipientName, address,
				Replace(StorageUtility.GetAttributeValue<string>(template, "AT_NAME", culture), replacements, culture),
				Replace(StorageUtility.GetAttributeValue<string>(template, MailTemplateAttribute, culture), replacements, culture),
				Replace(StorageUtility.GetAttributeValue<string>(template, MailTemplateHtmlAttribute, culture), replacements, culture),
				culture.LCID);

			try
			{
				using (var message = new MailMessage())
				using (var client = new SmtpClient())
				{
					message.To.Add(new MailAddress(mail.MailAddress, mail.RecipientName));
					message.Subject = mail.Subject ?? string.Empty;
					message.Body = mail.PlainTextMessage ?? string.Empty;
					if (!string.IsNullOrEmpty(mail.HtmlMessage))
					{
						message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(mail.HtmlMessage, null, MediaTypeNames.Text.Html));
					}
					client.Send(message);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex, 0, null, System.Diagnostics.TraceEventType.Error, false);
				return false;
			}
		}

		/// <summary>
		/// Replaces each placeholder the text contains with its value in the culture.
		/// </summary>
		private static string Replace(string text, IDictionary<string, Func<CultureInfo, string>> replacements, CultureInfo culture)
		{
			if (string.IsNullOrEmpty(text)) return text;

			foreach (var replacement in replacements)
			{
				if (text.IndexOf(replacement.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
				var value = replacement.Value?.Invoke(culture) ?? string.Empty;
				text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(replacement.Key), value.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			}
			return text;
		}
	}
}
