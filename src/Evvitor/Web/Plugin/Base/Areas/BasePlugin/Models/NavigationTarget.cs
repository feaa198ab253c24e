using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.ContextService;
using Newtonsoft.Json;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Implements a model containing information about a proxy for conext navigation.
    /// </summary>
    public class NavigationTarget
    {
        private readonly FacetType _facetType;

        private readonly string _masterKey;

        private readonly ProxyBase _proxy;

        private readonly bool _variantsActivated;

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationTarget"/> class.
        /// </summary>
        public NavigationTarget()
        { }

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationTarget"/> class.
        /// </summary>
        /// <param name="proxy">Instance of the <see cref="ProxyBase"/> which wird be displayed.</param>
        /// <param name="token">Token used to access the <paramref name="proxy"/>.</param>
        public NavigationTarget(ProxyBase proxy, ContextToken token)
        {
            // The token is needed right away for the type color and the master check, so it is
            // validated before the proxy.
            if (token == null)
                throw new ParameterException("token", ".ctor");

            _proxy = proxy ?? throw new ParameterException("proxy", ".ctor");

            TypeColor = token.FacetView.DataSource.GetTypeColor(token, _proxy);

            // When variants are off, the master and variant keys stay null and ContextKey falls
            // back to the proxy's own origin key.
            _variantsActivated = VariantMetaData.IsActivated(proxy.Context.Storage);

            if (_variantsActivated)
            {
                var pVariant = _proxy.Context.Behaviours.ReleaseBehaviour.GetVariant(_proxy.PrimaryEntity);
                // A variant that is not the master, or a proxy that does not pass IsValidMaster,
                // is redirected to its master. An unknown variant only counts as non-master when
                // the master check fails.
                if (pVariant?.IsMaster == false || !IsValidMaster(token, _proxy))
                {
                    // This can stay null when no master is found, and ContextKey then falls back
                    // to the proxy's origin key.
                    _masterKey = _proxy.Context.Behaviours.ReleaseBehaviour.GetMaster(token, _proxy)?.OriginKey;
                    VariantKey = pVariant?.Id;
                }
            }

            _facetType = _proxy.FacetType;
            FacetViewKey = _facetType.DefaultViewName;
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// Identifies the <see cref="NavigationTarget"/>.
        /// </summary>
        public string ContextKey
        {
            // The master key wins, so a variant navigates to its master context while VariantKey
            // keeps the variant selection.
            get { return _masterKey ?? _proxy.PrimaryEntity.OriginKey; }
        }
        /// <summary>
        /// The name of the facet handling the <see cref="NavigationTarget"/>.
        /// </summary>
        public string FacetName
        {
            get { return _facetType.Name; }
        }
        /// <summary>
        /// The key of the default facet view of the <see cref="NavigationTarget"/>.
        /// </summary>
        public string FacetViewKey { get; }
        /// <summary>
        /// The display name of the <see cref="NavigationTarget"/>.
        /// </summary>
        public string Title
        {
            // With variants on, the variant-aware GetName is used. Both paths turn null into an
            // empty string for the client.
            get { return _variantsActivated ? _proxy.GetName() ?? "" : _proxy.Name ?? ""; }
        }
        /// <summary>
        /// The type color of the <see cref="NavigationTarget"/>.
        /// </summary>
        public string TypeColor { get; }
        /// <summary>
        /// Identifies the Variant of <see cref="NavigationTarget"/>.
        /// </summary>
        public string VariantKey { get; }


        /// <summary>
        /// Checks if the <see cref="NavigationTarget"/> was a valid master in the context of the <paramref name="token"/>.
        /// </summary>
        /// <param name="token">Context token.</param>
        /// <param name="proxy">The <see cref="NavigationTarget"/>.</param>
        /// <returns>True if the <paramref name="proxy"/> is a master in the <paramref name="token"/>.</returns>
        private bool IsValidMaster(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
                return false;

            if (proxy == null)
                return false;

            var releaseCycleElementType = proxy.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (releaseCycleElementType == null)
                return false;

            // Business and ERP users may only treat a proxy as master when its current release
            // state is one of the viewer states.
            if (token.Role.In(BasicRules.BusinessUser, BasicRules.ERP) && !proxy.Context.Behaviours.ReleaseBehaviour.GetCurrentState(proxy.PrimaryEntity).In(releaseCycleElementType.ViewerStates))
                return false;

            return true;
        }
        #endregion Properties
    }
}
