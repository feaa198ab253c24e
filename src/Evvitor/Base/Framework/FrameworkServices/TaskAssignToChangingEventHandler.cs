/*
 * Handles a change to a task's assigned-to attribute by passing the selected user to the task
 * behaviour and, optionally, appending a rich-text log entry. OnValueChange first runs IsValid to
 * resolve the current context, entity type and attribute. It then parses the input into origin
 * keys and assigns the single user. When a log attribute is configured, it also loads the old and
 * new users and calls LogChangeToAttribute. It always returns null.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Evvitor.Base.Framework.FrameworkServices
{
	public class TaskAssignToChangingEventHandler : IAttributeChangingEventHandler
	{
		/// <summary>
		/// This is resolved once in the constructor; if no context service exists at that point,
		/// IsValid rejects every later change.
		/// </summary>
		private IContextService _contextService;
		private readonly string _logChangeToAttribute;

		public TaskAssignToChangingEventHandler(SettingsBase settings)
		{
			// Name of the rich-text attribute that receives change entries; it is null when unset,
			// which turns logging off.
			_logChangeToAttribute = settings.TryGetValue("LogChangeToAttribute", out var logChangeToValue) ? logChangeToValue.Value : null;
			_contextService = ServiceLocator.Current.GetService<IContextService> ();
		}

		public static string GetUserDisplayName (IUser user)
		{
			if (user == null) return null;
			string first = user.GetAttributeValue<string>("ATX_FIRST_NAME", "");
			string last = user.GetAttributeValue<string>("ATX_LAST_NAME", "");
			string title = user.GetAttributeValue<string>("ATX_PROFILE_TITLE", "");
			// Joins title, first name and last name with spaces and trims the ends; e.g. an empty
			// title with "Ann" and "Lee" gives "Ann Lee".
			return (title + " " + first + " " + last).Trim();
		}

		public object OnValueChange (
			IEntity entity,
			string type,
			CultureInfo culture,
			object oldValue,
			object inputValue,
			HashSet<IEntity> changedEntities = null)
		{
			if (IsValid (entity, type, out IContext context, out IAttributeType attributeType, out IAttribute attribute, out IEntityType entityType))
			{
				var taskBehaviour = context.Behaviours.TaskBehaviour;

				if (taskBehaviour == null)
				{
					return null;
				}
				if (inputValue is not string inputString)
				{
					return null;
				}

				try
				{
					// This key is read before AssignedTo is called, so it holds the value as it
					// was before this change.
					string oldAssignedTo = RelatedEntitiesContext.GetOriginKey (entity, taskBehaviour.AttributeAssignedTo, null);
					IEnumerable<string> selectedKeys = RelatedEntitiesContext.GetOriginKeys(inputString);
					
					// If this check fails, the exception thrown here is swallowed by the empty
					// catch below and AssignedTo is never called.
					if (!selectedKeys.One())
					{
						throw new ApplicationException ("User is not valid!");
					}
					taskBehaviour.AssignedTo (entity, context.Storage.LoadByOriginKey<IUser>(selectedKeys.FirstOrDefault()));

					if (!string.IsNullOrEmpty (_logChangeToAttribute))
					{
						IUser oldUser = context.Storage.LoadByOriginKey<IUser> (oldAssignedTo);
						// The new user is looked up from the raw input with '|' trimmed from both
						// ends; e.g. "|u1|" becomes "u1".
						IUser newUser = context.Storage.LoadByOriginKey<IUser> ((inputValue + "").Trim('|'));
						LogChangeToAttribute (entity, oldUser, newUser, context.Storage.CurrentUserEntity);
					}
				}
				catch (Exception) { }
			}

			return null;
		}

		private bool IsValid(
			IEntity entity,
			string type,
			out IContext context,
			out IAttributeType attributeType,
			out IAttribute attribute,
			out IEntityType entityType)
		{
			context = default;
			attributeType = default;
			attribute = default;
			entityType = default;

			if (entity == null || _contextService == null)
			{
				return false;
			}

			context = _contextService.Current;

			if (context == null || !context.IsValid)
			{
				return false;
			}

			var method = context.Method;

			if (method == null)
			{
				return false;
			}

			entityType = MethodHelper.FindEntityType(method, entity);

			if (entityType == null || !method.AttributeTypes.TryGetValue(type, out attributeType))
			{
				return false;
			}

			// Attribute types marked invariant are read in the invariant culture and all others in
			// the data culture; a missing attribute fails validation.
			attribute = entity.GetAttribute(type, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture());

			return attribute is not null;
		}

		/// <summary>
		/// Add a message describing this change to the configured log attribute (rich text)
		/// </summary>
		private void LogChangeToAttribute (
			IEntity entity,
			IUser oldAssignedTo,
			IUser newAssignedTo,
			IUser currentUser)
		{
			// The value is set through a per-culture callback. It appends one div to that
			// culture's existing text, holding the local short date, the acting user, the old user
			// in a struck-through element and the new user, all HTML-encoded.
			entity.SetAttributeValue(_logChangeToAttribute, (CultureInfo c) =>
			{
				StringBuilder sb = new StringBuilder(entity.GetAttributeValue<string>(_logChangeToAttribute, c) ?? string.Empty);
				sb.Append("<div class=\"edit-attributes-description\">");

				//append date
				sb.Append(DateTime.Now.ToString("d", c));

				// append current user
				sb.Append(" <span pz-user-id=\"").Append(WebUtility.HtmlEncode(currentUser.OriginKey)).Append("\">").Append(WebUtility.HtmlEncode(GetUserDisplayName(currentUser))).Append("</span>");

				// append old user
				sb.Append(" <s class=\"edit-attributes-removed\" pz-user-id=\"").Append(WebUtility.HtmlEncode(oldAssignedTo?.OriginKey)).Append("\">").Append(WebUtility.HtmlEncode(GetUserDisplayName(oldAssignedTo))).Append("</s>");

				// append new user
				sb.Append(" <span class=\"edit-attributes-added\" pz-user-id=\"").Append(WebUtility.HtmlEncode(newAssignedTo.OriginKey)).Append("\">").Append(WebUtility.HtmlEncode(GetUserDisplayName(newAssignedTo))).Append("</span>");

				sb.Append("</div>");

				return sb.ToString();
			});

				
		}
	}
}
