using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Newtonsoft.Json;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Implements a model containing information about navigation targets.
    /// </summary>
    public class NavigationTargetModel
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationTargetModel"/> class.
        /// </summary>
        /// <param name="selection">Information about the provided selection.</param>
        /// <param name="diagramShapeMetaData"><see cref="DiagramShapeMetaData.DiagramShapeMetaDataDictionary"/> for efficient access of metadata about the shapes from <paramref name="selection"/>.</param>
        public NavigationTargetModel(FacetViewSelection selection, DiagramShapeMetaData.DiagramShapeMetaDataDictionary diagramShapeMetaData)
        {
            if (selection == null)
                throw new ParameterException("selection", ".ctor");

            OriginKey = selection.ContextKey;
            NavigationTargets = GetNavigationTargets(selection, diagramShapeMetaData);

            // NavigationDisabled can only be set for business and ERP roles. The view setting must
            // parse as true, and an invalid or missing value leaves it false.
            if (CommonUtility.In(selection.Token.Role, BasicRules.BusinessUser, BasicRules.ERP) &&
                bool.TryParse(selection.Token.FacetView.Settings.FirstOrDefault(s => s.Name.Equals(nameof(NavigationDisabled)))?.Value, out var navigationDisabled) && navigationDisabled)
            {
                NavigationDisabled = navigationDisabled;
            }

            // This applies to every role and is set only when the view setting parses as true.
            if (bool.TryParse(selection.Token.FacetView.Settings.FirstOrDefault(s => s.Name.Equals(nameof(PreferNavigationFlyout)))?.Value, out var preferNavigationFlyout) && preferNavigationFlyout)
            {
                PreferNavigationFlyout = preferNavigationFlyout;
            }
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// Indicates if there is only one item to navigate to and the corresponding page is loaded if so.
        /// </summary>
        public bool NavigationDisabled { get; private set; }

        /// <summary>
        /// Indicates the navigation targets gathered from the selection to be displayed in this instance.
        /// </summary>
        public IEnumerable<NavigationTargetAdapter> NavigationTargets { get; private set; }

        /// <summary>
        /// The original key of the selection for unambiguous representation of the navigation target model by its renderer.
        /// </summary>
        [JsonIgnore]
        public string OriginKey { get; private set; }

        /// <summary>
        /// Indicates if the navigation flyout is the preferred navigation option.
        /// </summary>
        public bool PreferNavigationFlyout { get; private set; }

        /// <summary>
        /// Indicates if the navigation flyout should be displayed, despite the information from <see cref="NavigationDisabled"/>.
        /// </summary>
        public bool ShowNavigationFlyout { get; private set; }

        /// <summary>
        /// Indicates if the navigation flyout should always be displayed, despite the information from <see cref="NavigationDisabled"/> and if there is only one navigation target.
        /// </summary>
        public bool ShowNavigationFlyoutForSingleItems { get; private set; }

        private IEnumerable<NavigationTargetAdapter> GetNavigationTargets(FacetViewSelection selection, DiagramShapeMetaData.DiagramShapeMetaDataDictionary diagramShapeMetaData)
        {
            if (selection == null)
                throw new ParameterException("selection", "GetNavigationTargets");

            // A selection without a proxy or mapped diagram yields no targets at all.
            var col = selection.Token.FacetView.DataSource.GetProxy(selection)?.GetMappedDiagram();
            if (col == null)
                yield break;

            // Metadata passed in by the caller is reused, so it is only computed from the diagram
            // when absent.
            diagramShapeMetaData = diagramShapeMetaData ?? DiagramShapeMetaData.Get(selection.Token, col);

            foreach (var diagramShape in diagramShapeMetaData.Values)
            {
                // Keys with this prefix are render-internal, so the shape's entity key is used for
                // the lookup instead.
                bool isVirtualShape = diagramShape.ShapeKey != null && diagramShape.ShapeKey.StartsWith("RenderInternKey_", System.StringComparison.Ordinal);
                string shapeKey = diagramShape.ShapeKey != null && !isVirtualShape ? diagramShape.ShapeKey : diagramShape.EntityKey;

                var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, shapeKey);
                if (proxy == null)
                    continue;

                // A non-virtual shape must resolve to a proxy with a defining shape, or it offers
                // no navigation.
                if (proxy.DefiningShape == null && !isVirtualShape)
                    continue;

                var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                var targetProxies = selection.FacetView.DataSource.GetNavigationProxies(selection.Token, proxy)
                    .Select(p =>
                    {
                        if (p.FacetType == null)
                            return null;

                        var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(p.PrimaryEntity);
                        // This exception applies only to virtual shapes, and lets unversioned
                        // elements through even without a release cycle.
                        if (isVirtualShape && releaseCycleElementType == null && !releaseBehaviour.IsUnderVersionManagement(p.PrimaryEntity))
                        {
                            // Proxy not under version management, return it, even if no release cycle element type was found.
                            return p;
                        }

                        // Containers are replaced by their latest version visible to this role and
                        // user; without one the target is dropped.
                        if (releaseBehaviour.IsElementContainer(p.PrimaryEntity) || releaseBehaviour.IsVersionContainer(p.PrimaryEntity))
                        {
                            // Get latest version of this container.
                            var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(p.PrimaryEntity, selection.Token.Role, selection.Token.User, LastVersionStrategy.Default, false);
                            if (lastVersionEntity == null)
                                return null;

                            return ProxyBase.Get(selection.Token.Context, lastVersionEntity);
                        }

                        // Other proxies are only offered when they take part in a release cycle.
                        if (releaseCycleElementType != null)
                            return p;

                        return null;
                    })
                    .ExcludeNullValues()
                    .ToList();

                // Shapes left with no targets are skipped. The list is materialized so this check
                // does not evaluate the projection twice.
                if (targetProxies.IsNotEmpty())
                    yield return new NavigationTargetAdapter(diagramShape.ShapeKey, targetProxies.Select(p => new NavigationTarget(p, selection.Token)));
            }
        }

        #endregion Properties
    }
}
