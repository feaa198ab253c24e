/*
 * Creates a new release-cycle version of the element in view. The context service is resolved once
 * in the constructor and read on every call. CanExecute checks role, version rules and
 * permissions. Execute repeats the version check, collects existing versions for restricted
 * element types and returns a selection on the new version. Both methods take the entity from
 * VersionKey, falling back to ContextKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class StateCopyNewVersionAction : IViewContentAction, ILongRunningAction
    {
        private readonly IContextService _contextService;

        public StateCopyNewVersionAction()
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                throw new ArgumentNullException(nameof(selection));
            }

            if (selection.Token.Role == Configuration.Rules.Role.Viewer)
            {
                return false;
            }

            var releaseCycleBehaviour = _contextService?.Current?.Behaviours?.ReleaseBehaviour;

            var proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            var entity = proxy?.PrimaryEntity;

            var selectionEntity = string.IsNullOrWhiteSpace(selection.SelectionKey)
                ? null
                : selection.FacetView.DataSource.GetProxy(selection.Token, selection.SelectionKey)
                    ?.PrimaryEntity;

            // In a property grid that also has a selected entity, a new version is refused here.
            // The fallback below may re-enable it.
            var canCreateNewVersion = entity != null
                && releaseCycleBehaviour != null
                && releaseCycleBehaviour.CanCreateNewVersion(entity)
                && !(selection.FacetView.Type == Configuration.Rules.FacetViewType.PropertyGrid && entity != null && selectionEntity != null);

            // bool.TryParse leaves the flag false for a missing or unparseable value. When the
            // flag is true, the entity is read again from the same key and rechecked without the
            // property-grid condition.
            var allowSelectionFallbackSetting = selection.FacetView.Settings.Find(s => s.Name.Equals("AllowSelectionFallback"));
            var allowSelectionFallback = false;
            if (allowSelectionFallbackSetting != null)
            {
                bool.TryParse(allowSelectionFallbackSetting.Value, out allowSelectionFallback);
            }

            if (!canCreateNewVersion && allowSelectionFallback)
            {
                entity = selection.FacetView.DataSource.GetProxy(selection.Token,
                    selection.VersionKey ?? selection.ContextKey)?.PrimaryEntity;
                canCreateNewVersion = entity != null
                                      && releaseCycleBehaviour != null
                                      && releaseCycleBehaviour.CanCreateNewVersion(entity);
            }

            if (!canCreateNewVersion)
            {
                return canCreateNewVersion;
            }

            if (proxy == null)
            {
                return canCreateNewVersion;
            }

            // Architects are allowed to create new versions even without the permission to edit architectural elements
            if (selection.Token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && proxy is object && proxy.ElementType?.IsArchitectural == true && PermissionHelper.IsPermitted(selection.Token, proxy.PrimaryEntity, PermissionType.EditArchitecturalElement))
            {
                return true;
            }

            if (!PermissionHelper.IsPermitted(selection.Token, proxy.PrimaryEntity, PermissionType.EditElement))
            {
                return false;
            }

            // EditElement alone is not enough. The user must also be the element's ATX_AUTHOR or
            // hold the Architect role.
            var isAuthor = RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, "ATX_AUTHOR", null) == selection.Token.User.OriginKey;
            var isArchitect = UserUtility.IsInRole(selection.Token.User, Configuration.Rules.Role.Architect);

            return isAuthor || isArchitect;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var context = _contextService?.Current;
            var releaseCycleBehaviour = context?.Behaviours?.ReleaseBehaviour;

            var entity = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey)?.PrimaryEntity;

            var canCreateNewVersion = entity != null
                                      && releaseCycleBehaviour != null
                                      && releaseCycleBehaviour.CanCreateNewVersion(entity);

            var allowSelectionFallbackSetting = selection.FacetView.Settings.Find(s => s.Name.Equals("AllowSelectionFallback"));
            var allowSelectionFallback = false;
            if (allowSelectionFallbackSetting != null)
            {
                bool.TryParse(allowSelectionFallbackSetting.Value, out allowSelectionFallback);
            }

            if (!canCreateNewVersion && allowSelectionFallback)
            {
                entity = selection.FacetView.DataSource.GetProxy(selection.Token,
                    selection.VersionKey ?? selection.ContextKey).PrimaryEntity;
            }

            if (entity == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            var entityProxy = ProxyBase.Get(context, entity);

            var wipResults = new List<FacetViewSelection>();

            // For a restricted element type in a non-hierarchical view, the existing versions are
            // gathered before creation and passed as the third result argument.
            var releaseCycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(entityProxy.PrimaryEntity);
            if (releaseCycleElementType?.IsRestricted == true
                && !selection.FacetView.DataSource.IsHierarchical)
            {
                var versions = selection.FacetView.DataSource.GetVersions(selection);
                wipResults = versions.Select(v =>
                    new FacetViewSelection(selection.Token, v.OriginKey)).ToList();
            }

            var newVersion = releaseCycleBehaviour.CreateNewVersion(selection.Token, entityProxy);
            var newSelectionToken = new Configuration.Rules.ContextToken(context, selection.Token.Role,
                selection.Token.User, selection.Facet, selection.FacetView, selection.Token.CancellationToken);

            if (newVersion != null)
            {
                // Example: VersionKey "v1" and ContextKey "c" keep "c" as the context. A null
                // VersionKey, or one equal to ContextKey, makes the new version's id the context.
                // The new id is always the version key.
                var newContextKey = selection.VersionKey != null && selection.VersionKey != selection.ContextKey
                    ? selection.ContextKey
                    : newVersion.Id;
                var newVariantKey = newVersion.Id;

                var newSelection = new Configuration.Rules.FacetViewSelection(newSelectionToken, newContextKey, variantKey: selection.VariantKey, versionKey: newVariantKey);

                var newSelections = newSelection.YieldThis();

                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        newSelections, null,
                        wipResults, newSelections, false, null), OperationResultType.Success);
            }

            // A null new version is reported as a Warning, not an Error.
            return new OperationDataResult<ViewContentActionResult>(
                    null, OperationResultType.Warning, Resources.OpResult_CreationOfNewVersionAlreadyExecuted);
        }
    }
}
