/*
 * Suggests users as mention candidates by running a storage search on the filter text, restricted
 * to users the current caller may open.
 */
namespace Evvitor.Base.Framework.MentionProviders
{
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkServices.Configuration.Editor;
    using BusinessObjects;
    using FrameworkServices;
    using FrameworkServices.Utilities;
    using Method;
    using Services;
    using Storage;

    public class UserMentionProvider : IMentionProvider
    {
        #region IMentionProvider Members

        public IEnumerable<MentionCandidate> Get(Mention mention, string filter, ProxyBase proxy)
        {
            // The search covers only the profile email attribute in the current data culture, so
            // the filter is matched against email values. The proxy argument takes no part; each
            // hit becomes a candidate keyed by the user's origin key and shown by name.
            return mention.Context.Storage.FindEntities<IUser>(attributeTypeStringFilter: "ATX_PROFILE_EMAIL".YieldThis(), cultureFilter: ExternalServices.GetDataCulture().YieldThis(), searchPattern: filter, permissionType: PermissionType.OpenElement).Select(u => ToEntry(mention, u));
        }
        #endregion
        private MentionCandidate ToEntry(Mention mention, IUser user)
        {
            return new MentionCandidate(mention, user.OriginKey, user.Name, user.Name, "http://google.com", null);
        }
    }
}
