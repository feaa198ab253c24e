using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// This customization allows to configure the <see cref="FacetViewRefSettings.IsInitiallyCollapsed">collapse state</see> of configured
    /// <see cref="CombinedFacetViewRef">facets</see> in an <see cref="CombinedFacetView">combined facet</see>.
    /// </summary>
    public class CollapseFacetViewRefCustomization : ConfigCustomizationBase
    {
        internal const string TYPE = "OTX_CUSTOMIZATION_COLLAPSE_FACET_VIEW_REF";

        /// <summary>
        /// Returns the unique type of the <see cref="IConfigCustomization"/> and the <see cref="IEntity"/> as a string.
        /// </summary>
        public override string ConfigurationEntityType => TYPE;

        /// <summary>
        /// The <see cref="IConfigCustomization"/> of this type collapses a <see cref="CombinedFacetViewRef"/> in an <see cref="CombinedFacetView"/>.
        /// </summary>
        /// <param name="context"> The <seealso cref="IContext"/> which contains the configuration for the Viewer.</param>
        /// <param name="entity"> The <see cref="IEntity"/> containing the customization information as attributes. </param>
        /// <returns> <see langword="true"/> if the customization was applied without errors, <see langword="false"/> if not. </returns>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null)
                {
                    return false;
                }

                if (entity == null ||
                    !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
                {
                    return false;
                }

                string facetTypeName = entity.GetAttributeValue<string>(
                    "ATX_VALID_FOR_FACET",
                    CultureInfo.InvariantCulture);
                string combinedFacetKey = entity.GetAttributeValue<string>(
                    "ATX_COMBINED_FACET_VIEW_TYPE",
                    CultureInfo.InvariantCulture);
                string refRefKey = entity.GetAttributeValue<string>(
                    "ATX_FACET_VIEWS_REF_TYPE",
                    CultureInfo.InvariantCulture);

                // Missing settings read as false, so both states default to expanded.
                bool editorCollapseState = entity.GetAttributeValue<bool>("ATX_EDITOR_SETTING", CultureInfo.InvariantCulture);
                bool viewerCollapseState = entity.GetAttributeValue<bool>("ATX_VIEWER_SETTING", CultureInfo.InvariantCulture);

                // Only a combined facet view has refs to collapse; other view kinds return false.
                if (String.IsNullOrWhiteSpace(facetTypeName) ||
                    String.IsNullOrEmpty(refRefKey) ||
                    String.IsNullOrEmpty(combinedFacetKey) ||
                    !context.RuleSet.FacetTypes.TryGetValue(facetTypeName, out FacetType facetType) ||
                    !facetType.FacetViews.TryGetValue(combinedFacetKey, out FacetView facetView) ||
                    !(facetView is CombinedFacetView combined) ||
                    !combined.FacetViewRefs.TryGetValue(refRefKey, out CombinedFacetViewRef facetViewRef))
                {
                    return false;
                }

                // Settings are created when absent so the collapse state can be stored; existing
                // settings keep their other values.
                if (facetViewRef.EditorSettings == null)
                {
                    facetViewRef.EditorSettings = new FacetViewRefSettings
                    {
                        IsInitiallyCollapsed = editorCollapseState
                    };
                }
                else
                {
                    facetViewRef.EditorSettings.IsInitiallyCollapsed = editorCollapseState;
                }

                // Viewer and editor states are independent and both are always written.
                if (facetViewRef.ViewerSettings == null)
                {
                    facetViewRef.ViewerSettings = new FacetViewRefSettings
                    {
                        IsInitiallyCollapsed = viewerCollapseState
                    };
                }
                else
                {
                    facetViewRef.ViewerSettings.IsInitiallyCollapsed = viewerCollapseState;
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogException();
                return false;
            }
        }
    }
}
