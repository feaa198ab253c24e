/*
 * Renders the role names of a user as a small HTML paragraph that starts with an XML declaration,
 * one localized display name per line followed by a <br /> tag. The user is the entity itself when
 * it is an IUser, otherwise the current user from the IUserService; with no user at all the value
 * is null. Roles are checked in a fixed order from viewer through deactivated, and the provider is
 * read-only.
 */
using System.Globalization;
using System.Text;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Gets the roles of an user.
    /// </summary>
    public class UserRoles : IAttributeValueProvider
    {
        /// <summary>
        /// The space characters.
        /// </summary>
        private const string SPACE_CHARS = "<br />";

        /// <inheritdoc />
        public bool CanWrite(Services.ContextService.IContext context, IEntity entity, CultureInfo culture, string type)
        {
                return false;
        }

        /// <inheritdoc />
        public object GetValue(Services.ContextService.IContext context, IEntity entity, CultureInfo culture, string type)
        {
            IUser user = null;
            // Any entity that is not a user, including null, makes the provider describe the
            // current user instead of the entity.
            if (entity is IUser)
            {
                user = entity as IUser;
            }
            else
            {
                // The service is resolved on every call rather than held in a field.
                IUserService userService = ServiceLocator.Current.GetService<IUserService>();
                user = userService.CurrentUserEntity;
            }
            if (user == null)
            {
                return null;
            }
            var sb = new StringBuilder();

            // The result always begins with the XML declaration, then opens the paragraph on its
            // own line.
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-16\"?>").AppendLine("<p>");
            // Each role the user holds adds one line, so a user in several roles lists all of them
            // in this order, and a user in none yields only the declaration and an empty
            // paragraph. Role names come from localizable keys resolved against storage for the
            // requested culture.
            if (user.IsInRole(Role.Viewer))
            {
                sb.Append(@"AttributeType.ATX_ROLE_VIEWER".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            if (user.IsInRole(Role.Editor))
            {
                sb.Append(@"AttributeType.ATX_ROLE_EDITOR".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            if (user.IsInRole(Role.Approver))
            {
                sb.Append(@"AttributeType.ATX_ROLE_APPROVER".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            if (user.IsInRole(Role.Analyzer))
            {
                sb.Append(@"AttributeType.ATX_ROLE_ANALYZER".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            if (user.IsInRole(Role.Architect))
            {
                sb.Append(@"AttributeType.ATX_ROLE_ARCHITECT".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            if (user.IsInRole(Role.Administrator))
            {
                sb.Append(@"AttributeType.ATX_ROLE_ADMINISTRATOR".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            // Deactivated users are labelled through the ATX_ROLE_INACTIVE key, so that state
            // shows alongside any other roles.
            if (user.IsInRole(Role.Deactivated))
            {
                sb.Append(@"AttributeType.ATX_ROLE_INACTIVE".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, FrameworkServices.Configuration.CultureVariant.Standard)).AppendLine(SPACE_CHARS);
            }

            sb.AppendLine("</p>");

            return sb.ToString();
        }

        /// <inheritdoc />
        public bool IsEmpty(Services.ContextService.IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Always false, even when GetValue would return null because no user is found.
            return false;
        }

        /// <inheritdoc />
        public System.Collections.Generic.IEnumerable<IStorable> SetValue(Services.ContextService.IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new System.NotSupportedException();
        }
    }
}
