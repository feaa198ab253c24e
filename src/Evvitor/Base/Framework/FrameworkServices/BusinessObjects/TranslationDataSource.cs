/*
 * Builds a property grid for translation mode that keeps only editable, localizable attribute
 * properties, while properties in the Translate group pass through unchanged. When the element
 * type supports versions and the loaded entity is not already a version, the proxy is replaced by
 * the last version entity chosen for the token's role and user. The version strategy depends on
 * whether the element's defining shape builds structure.
 */
using System;
using System.Web;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Consts;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Translation data source for handling attribute property grids in translation mode
    /// </summary>
    public class TranslationDataSource : DetailDataSource
    {
        public TranslationDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        #region Overrides of DetailDataSource
        protected override FacetViewProperty CreateFacetViewProperty(GroupItem item, GroupDefinition group)
        {
            // Each null returned below drops the candidate property.
            FacetViewProperty facetViewProperty = base.CreateFacetViewProperty(item, group);

            // The Translate group is checked before the read-only test, so its properties are kept
            // even when they are read-only.
            if (group.Key == CommonFacetViewPropertyGroups.Translate)
                return facetViewProperty;

            if (facetViewProperty.IsReadOnly)
                return null;

            IAttributeType attributeType;
            if (!facetViewProperty.IsAttribute(Context, out attributeType))
                return null;

            // No need to check for grants as they are deactivated for translator role

            // Do not allow text types and other non-localized types
            if (attributeType.DataType.In(AttributeDataType.Action, AttributeDataType.ConstNameReturn, AttributeDataType.CustomData, AttributeDataType.MaskedText,
                AttributeDataType.Password, AttributeDataType.SearchQuery) || attributeType.IsInvariantCulture || attributeType.IsPotentiallyCalculated)
                return null;

            return facetViewProperty;
        }


        protected override ProxyBase GetProxyInternal(ContextToken token, String id)
        {
            // A proxy the base cannot resolve stays null.
            ProxyBase retVal = base.GetProxyInternal(token, id);
            if (retVal == null)
                return null;

            ReleaseCycleBehaviourBase releaseBehavior = token.Context.Behaviours.ReleaseBehaviour;

            ReleaseCycleElementType releaseCycleElementType;
            // Types unknown to the release behaviour, or types without version support, keep the
            // original proxy.
            if (!releaseBehavior.TryGetReleaseCycleElementType(retVal.PrimaryEntityType.Name, out releaseCycleElementType) || !releaseCycleElementType.SupportsVersions)
                return retVal;

            if (releaseCycleElementType.IsVersionEntity(retVal.PrimaryEntity))
                return retVal;

            // No defining shape, or a structure-building shape, selects NextVersion; any other
            // shape selects CurrentVersion.
            LastVersionStrategy lastStrategy = retVal.DefiningShape == null ||
                ShapeUtility.IsStructureBuilding(retVal.DefiningShape, token.Context.Method) ? LastVersionStrategy.NextVersion : LastVersionStrategy.CurrentVersion;

            IEntity versionRetVal = releaseBehavior.GetLastVersionEntity(retVal.PrimaryEntity, token.Role, token.User, lastStrategy);
            // When no version matches the role, user and strategy, the result is null instead of
            // the original proxy.
            if (versionRetVal == null)
                return null;

            return ProxyBase.Get(token.Context, versionRetVal);
        }
        #endregion
    }
}
