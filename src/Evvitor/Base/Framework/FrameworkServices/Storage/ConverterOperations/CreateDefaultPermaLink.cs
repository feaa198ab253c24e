/*
 * Creates or finds a default entity-dependent permalink for one entity during storage conversion.
 * Run first resolves the entity's facet type name, then uses the release behaviour to pick one of
 * two link shapes. Element containers and unversioned entities get a link keyed by the entity
 * itself that follows the latest version. Version entities get a link keyed by their container and
 * pinned to that version. Both shapes share the fixed role, area, controller and action values,
 * and PermaLinkUtility.GetOrCreatePermaLink does the lookup or creation.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Creates the default PermaLink of type EntityDependent.
    /// </summary>
    public class CreateDefaultPermaLink : StorageConverter.CustomEntityOperationBase
    {
        /// <summary>
        /// Fixed route values written into every permalink this operation builds, in either branch.
        /// </summary>
        private const string ACTION_ID = "Index";
        private const string AREA_ID = "BasePlugin";
        private const string CONTROLLER_ID = "Facet";
        private const string ROLE_ID = "editor";
        private readonly IContext _context;

        public CreateDefaultPermaLink(IContext context, StorageConverter.OperationSetting settings)
        {
            _context = context;
        }

        /// <summary>
        /// Returns true when a permalink exists for the entity afterwards, whether just created or
        /// already present. Returns false for a null entity, an entity without a proxy, an entity
        /// without a matching facet, or an entity that is neither a container, unversioned, nor a
        /// version entity.
        /// </summary>
        public override bool Run(IEntity entity, StorageConverter.ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }

            var proxy = ProxyBase.Get(_context, entity);
            if (proxy == null)
            {
                return false;
            }

            // Determine the facet type name of the entity, falling back to its version type for element containers
            var matchingFacetTypeName = proxy.Context.Rules.DetermineFacetByEntityType(proxy.PrimaryEntity.Type)?.Type.Name;
            // Only element containers get a second lookup, made with the version type of their
            // release-cycle element type.
            if (string.IsNullOrEmpty(matchingFacetTypeName) && _context.Behaviours.ReleaseBehaviour.IsElementContainer(entity))
            {
                var versionType = _context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(entity)?.VersionType;
                matchingFacetTypeName = proxy.Context.Rules.DetermineFacetByEntityType(versionType)?.Type.Name;
            }

            if (string.IsNullOrEmpty(matchingFacetTypeName))
            {
                // NOTE: we can not create a default permalink if we do not have a matching entityType which might be the case for RC 
                return false;
            }

            // The container test comes first, so a container lands here even when it is under
            // version management. Only entities outside version management join it.
            if (_context.Behaviours.ReleaseBehaviour.IsElementContainer(entity) || !_context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(entity))
            {
                // ContextKey is the entity's own origin key and no version key is set, so the link
                // follows the latest version.
                var permaLinkParameters = new PermaLinkProperties
                {
                    RoleId = ROLE_ID,
                    AreaId = AREA_ID,
                    ControllerId = CONTROLLER_ID,
                    ActionId = ACTION_ID,
                    FacetTypeName = matchingFacetTypeName,
                    ContextKey = entity.OriginKey,
                    VersionKey = null,
                    SelectionKey = null,
                    LinkToLatestVersion = true
                };
                var createdhereOrPreexisting = PermaLinkUtility.GetOrCreatePermaLink(_context, permaLinkParameters);
                return createdhereOrPreexisting != null;
            }

            // For a version entity the context is its container's origin key, and VersionKey pins
            // this exact version, so LinkToLatestVersion is false.
            if (_context.Behaviours.ReleaseBehaviour.IsVersionEntity(entity))
            {
                var container = _context.Behaviours.ReleaseBehaviour.GetElementContainer(entity);
                var permaLinkParameters = new PermaLinkProperties
                {
                    RoleId = ROLE_ID,
                    AreaId = AREA_ID,
                    ControllerId = CONTROLLER_ID,
                    ActionId = ACTION_ID,
                    FacetTypeName = matchingFacetTypeName,
                    ContextKey = container.OriginKey,
                    VersionKey = entity.OriginKey,
                    SelectionKey = null,
                    LinkToLatestVersion = false
                };
                var createdhereOrPreexisting = PermaLinkUtility.GetOrCreatePermaLink(_context, permaLinkParameters);
                return createdhereOrPreexisting != null;
            }

            return false;
        }
    }
}
