using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Represents the basic link generation capability by PermaLink
    /// </summary>
    public class PermaLinkSelectionInfo
    {
        /// <summary>
        /// Gets a value indicating whether the selection could be identified as entity.
        /// </summary>
        public bool CanBeIndependentOfVersion { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the selection could be identified as independent entity within version.
        /// </summary>
        public bool CanBeOfSelectionInVersion { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the selection could be identified as version entity.
        /// </summary>
        public bool CanBeOfVersion { get; private set; }

        /// <summary>
        /// Gets the url generated for the htmlbox-shape with origin key of UrlIndependentOfVersion.
        /// </summary>
        public string UrlIndependentOfVersion { get; private set; }

        /// <summary>
        /// Gets the url generated for the htmlbox-page within version with version key of VersionKey and origin key of UrlIndependentOfVersion.
        /// </summary>
        public string UrlOfSelectionInVersion { get; private set; }

        /// <summary>
        /// Gets the url generated for a htmlbox-page with version key of VersionKey.
        /// </summary>
        public string UrlOfVersion { get; private set; }

        /// <summary>
        /// Creates an instance of type PermaLinkSelectionInfo
        /// </summary>
        /// <param name="selection">An instance of type FacetViewSelection</param>
        /// <returns>An instance of type PermaLinkSelectionInfo.</returns>
        public static PermaLinkSelectionInfo Create(FacetViewSelection selection)
        {
            // Without a proxy for the context key, no link info is produced at all and the caller
            // gets null.
            var backgroundUserIdentity = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            if (backgroundUserIdentity==null)
                return null;

            var entity = selection.Token.Context.Storage.LoadByOriginKey<IEntity>(selection.ContextKey);

            // The IdentifiableElement
            var independetPermaLinkProperties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_CONTAINER");
            // The Boolean result is ignored. A failed lookup leaves the link null, which yields a
            // null URL below.
            PermaLinkUtility.TryGetPermaLink(selection.Token.Context, independetPermaLinkProperties, out var permaLinkOfIdentifiableElement);

            // All three links use the same entity, version and selection and differ only in the
            // link kind.
            var versionPermaLinkProperties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_VERSION");
            PermaLinkUtility.TryGetPermaLink(selection.Token.Context, versionPermaLinkProperties, out var permaLinkOfVersion);

            var exportEntityPermaLinkProperties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_SELECTION");
            PermaLinkUtility.TryGetPermaLink(selection.Token.Context, exportEntityPermaLinkProperties, out var permaLinkOfEntity);

            // The Can flags depend only on whether link properties could be built, so a flag can
            // be true while its URL is null.
            return new PermaLinkSelectionInfo
            {
                CanBeIndependentOfVersion = independetPermaLinkProperties != null,
                UrlIndependentOfVersion = permaLinkOfIdentifiableElement?.GetPermaLinkUrlString() ?? null,

                CanBeOfVersion = versionPermaLinkProperties != null,
                UrlOfVersion = permaLinkOfVersion?.GetPermaLinkUrlString() ?? null,

                CanBeOfSelectionInVersion = exportEntityPermaLinkProperties != null,
                UrlOfSelectionInVersion = permaLinkOfEntity?.GetPermaLinkUrlString() ?? null,
            };
        }
    }
}
