/*
 * Lets the signed-in user change their own password through a dialog. CanExecute offers the action
 * only when the selected entity is the token's own user and that user's type is "UTX_WebUser".
 * Execute reads the current and new passwords from the first dialog selection and hashes each with
 * UserUtility for the token's user. It compares the current hash with the stored one and then
 * writes the new hash onto the token's user.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ChangePassword : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection);

            if (proxy == null)
            {
                return false;
            }

            // The action is limited to the user's own record; the as cast gives null when the
            // primary entity is not an IUser, and that null is what gets passed to Equals.
            if (!selection.Token.User.Equals(proxy.PrimaryEntity as IUser))
            {
                return false;
            }

            if (selection.Token.User.Type != "UTX_WebUser")
            {
                return false;
            }

            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Only the first dialog selection is used; an empty dialog result leaves proxy null,
            // so the method returns an error without a message.
            FacetViewSelection dialogSelection = dialogResult.FirstOrDefault();
            ProxyBase proxy = dialogSelection?.FacetView.DataSource.GetProxy(dialogSelection.Token, dialogSelection.ContextKey);

            if (proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            string currentPassword = proxy.GetAttributeValue("ATX_USER_CURRENT_PASSWORD") as string;

            if (string.IsNullOrWhiteSpace(currentPassword))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.PasswordInvalid);
            }

            // The entered password is hashed the same way as the stored one, so the check compares
            // the two hashes as strings rather than the plain text.
            currentPassword = UserUtility.GetHashedPassword(selection.Token.User, currentPassword);

            if (currentPassword != selection.Token.User.Password)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.PasswordInvalid);
            }

            string newPassword = proxy.GetAttributeValue("ATX_USER_PASSWORD") as string;

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.PasswordInvalidFormat);
            }

            // The only format rule checked here is that the new password is not blank; it is
            // stored only in hashed form.
            newPassword = UserUtility.GetHashedPassword(selection.Token.User, newPassword);

            selection.Token.User.Password = newPassword;
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
        }
    }
}
