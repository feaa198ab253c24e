/*
 * Reports, read-only, the number of active OAuth users plus the number of user invitation items in
 * the current storage. The entity, culture and type arguments are not used.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class UserInvitationCountProvider : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var storage = context.Storage;
            // Only users of type "UTX_OAUTH_USER" whose inactive flag is false count; other user
            // types are left out.
            var userCount = storage.GetAllUsers().Count(x => x.Type == "UTX_OAUTH_USER" && 
            !x.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture));
            // Every item of the invitation type found by the query counts, and results that are
            // not items are dropped by OfType.
            var invitiationCount = storage.UseFindArgs()
                .AppendEntityType<IItem>()
                .WithTypeStrings("OTX_USER_INVITATION")
                .WithCulture(CultureInfo.InvariantCulture)
                .Execute()
                .OfType<IItem>()
                .Count();

            // For example, 8 active users and 3 invitations give 11.
            return userCount + invitiationCount;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
