using System.Linq;
using System.Collections.Generic;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Describes the file protocols and attachment manipulators to be used in a link dialog.
    /// </summary>
    public class LinkDialogModel
    {
        /// <summary>
        /// Origin key of the navigation tree node whose children are offered as file pickers;
        /// changing it hides every picker.
        /// </summary>
        private const string FILE_PICKER_ROOT_ORIGIN_KEY = "186fdebe-5625-4476-aa34-3b18b6590be6";

        /// <summary>
        /// Initialises a new instance of the <see cref="LinkDialogModel"/> class.
        /// </summary>
        /// <param name="user">The logged in user. - <c>null</c> if there is no logged in user.</param>
        public LinkDialogModel(EvvitorPrincipal user)
        {
            // Without a logged in user the role filter below passes every setting, so all dialog
            // protocols are listed.
            var usedAlias = user?.User;
            // Both the role filter and ShowInDialog must hold; the Where is deferred and runs each
            // time FileProtocols is enumerated.
            FileProtocols = WebApplication.Current.StorageContext.FileProtocols.GetOrderedSettings(r => usedAlias == null || usedAlias.IsInRole(r)).Where(s => s.ShowInDialog);
            FilePickers = GetFilePickers(WebApplication.Current.StorageContext);
        }

        /// <summary>
        /// A collection of attachment manipulator proxies below the file picker root of the navigation tree list.
        /// </summary>
        public IEnumerable<FilePickerModel> FilePickers { get; private set; }

        /// <summary>
        /// Determines which file protocols are available.
        /// </summary>
        public IEnumerable<FileProtocolSetting> FileProtocols { get; private set; }

        private static IEnumerable<FilePickerModel> GetFilePickers(IContext context)
        {
            // A privileged master token is used, so the picker list is not limited by the current
            // user's rights on the navigation tree.
            var token = ContextToken.CreatePrivilegedMasterContextToken(context, "Navigation", "TreeList");
            // A missing navigation tree or missing root node yields an empty list instead of an
            // error.
            if (token == null)
                return Enumerable.Empty<FilePickerModel>();

            var rootProxy = token.FacetView.DataSource.GetRootProxies(token).FirstOrDefault(p => p.OriginKey == FILE_PICKER_ROOT_ORIGIN_KEY);
            if (rootProxy == null)
                return Enumerable.Empty<FilePickerModel>();

            // Only the direct children of the root are returned, and the models are built lazily
            // on each enumeration.
            return token.FacetView.DataSource.GetProxies(token, rootProxy).Select(p => new FilePickerModel(p));
        }
    }
}
