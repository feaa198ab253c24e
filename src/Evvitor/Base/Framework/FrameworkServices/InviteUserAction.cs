#region Info

// Purpose:     Invite User.

#endregion

#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// Represents an invitation action
	/// </summary>
	public class InviteUserAction : IViewContentAction, ILongRunningAction
	{
		/// <summary>
		/// Captured once in the constructor, so every Execute call on this instance uses the same
		/// email behaviour.
		/// </summary>
		private readonly EmailBehaviour _emailBehaviour;

		/// <inheritdoc />
		public InviteUserAction()
		{
			// Resolves the current context through the service locator, so a current context must
			// exist when the action is created.
			var contextService = ServiceLocator.Current.GetService<IContextService>();
			var context = contextService.Current;
			this._emailBehaviour = context.Behaviours.EmailBehaviour;
		}

		/// <inheritdoc />
		public OperationDataResult<Boolean> CanExecute(FacetViewSelection selection) => true;

		/// <inheritdoc />
		public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			// Loads every OTX_USER_INVITATION item from storage; the selection only supplies the
			// token.
			var invitations = selection.Token.Context.Storage.UseFindArgs().AppendEntityType<IItem>().WithTypeStrings(new[] { "OTX_USER_INVITATION" }).WithCulture(CultureInfo.InvariantCulture).Execute().OfType<IItem>();
			if (!invitations.Any())
			{
				// When no invitations exist at all, a warning is returned and nothing is sent.
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, Resources.EmailsForInvitationsEmpty);
			}

			foreach (var invitation in invitations)
			{
				// Already-sent invitations are skipped, so running the action again only mails new
				// ones.
				if (invitation.GetAttributeValue<Boolean>("ATX_IS_INVITATION_SENT", CultureInfo.InvariantCulture))
				{
					continue;
				}

				var email = invitation.GetAttributeValue<String>("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture);
				// Items without an address are skipped, and all items are skipped while email is
				// disabled. These stay unsent for a later run.
				if (String.IsNullOrWhiteSpace(email) || !this._emailBehaviour.IsEnabled)
				{
					continue;
				}

				// The item is marked as sent only when sending succeeds, so failed sends remain
				// eligible next time.
				if (this._emailBehaviour.PrepareAndSendEmail("InviteUserToEvvitorForFreeMail", new Dictionary<String, Func<CultureInfo, String>>(), invitation))
				{
					invitation.SetAttributeValue("ATX_IS_INVITATION_SENT", true);
				}
			}

			// Returns a fresh selection on the same token and context key, whatever number of
			// emails went out.
			return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new[] { new FacetViewSelection(selection.Token, selection.ContextKey) }));
		}
	}
}
