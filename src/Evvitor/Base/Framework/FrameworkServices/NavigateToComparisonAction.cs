/*
 * Opens a comparison view of the selected entity in a new tab. CanExecute resolves the entity, the
 * context's release behaviour and the type's layout configuration. It then allows the action only
 * for variant-capable types that have a "Comparison" layout and a suitable comparison base.
 * Execute builds a new ContextToken bound to the facet type's "Comparison" facet view and returns
 * a selection carrying the original context, version and variant keys.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class NavigateToComparisonAction : IViewContentAction, ILongRunningAction
    {
        #region Public Methods

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection is reported as an error, while several later refusals return a
            // plain false with no message.
            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }
            // The version key takes precedence, and the context key is used only when no version
            // key is set; a missing proxy yields a null entity.
            var entity = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey)?.PrimaryEntity;

            var releaseStrategy = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // A missing entity, entity storage or release behaviour gives a warning rather than an
            // error.
            if (entity == null || entity.Storage == null || releaseStrategy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            // Check if there is a type configuration for comparison
            selection.Token.Context.LayoutConfig.Types.TryGetValue(entity?.Type, out var entityTypeConfig);
            // The != true test refuses both when the type has no configuration, which leaves
            // entityTypeConfig null, and when its layouts lack a "Comparison" entry.
            if (entityTypeConfig?.Layouts.TryGetValue("Comparison", out var comparisonLayout) != true)
            {
                return false;
            }

            // Only variants support comparison
            if (releaseStrategy.GetReleaseCycleElementType(entity)?.SupportsVariants != true)
            {
                // A type whose release cycle element type is null is refused the same way as one
                // without variant support.
                return false;
            }

            // Comparison Base with the last released entity state
            var comparisonBaseEntity = releaseStrategy.GetComparisonBaseEntity(entity, selection.Token);
            if (comparisonBaseEntity == null)
            {
                // A variant type with no comparison base is reported as an error.
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }

            // Always allow the comparison if the comparison base has a different origin
            if (comparisonBaseEntity.OriginKey != entity.OriginKey)
            {
                return true;
            }

            // Only allow comparison if the comparison base is released or expired
            if (!releaseStrategy.IsInStateCategoryReleased(comparisonBaseEntity) && !releaseStrategy.IsInStateExpired(comparisonBaseEntity))
            {
                return false;
            }

            // This point is reached only for a same-origin base that is released or expired.
            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var comparisonFacetView = selection.Facet.Type.FacetViews["Comparison"];
            // The new token copies the context, role, user, facet and cancellation token from the
            // current one and changes only the facet view; if the lookup yields null, the current
            // facet view is kept.
            var comparisonSelection = new ContextToken(selection.Token.Context, selection.Token.Role, selection.Token.User, selection.Facet, comparisonFacetView ?? selection.FacetView, selection.Token.CancellationToken);
            // The keys pass through unchanged, so the comparison opens on the same context,
            // version and variant in a new tab.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selections: new []{new FacetViewSelection(comparisonSelection, selection.ContextKey, versionKey: selection.VersionKey, variantKey: selection.VariantKey)},
                                                                                                openInNewTab: true));
        }

        #endregion
    }
}
