using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing a paged view of the glossary
    /// elements.</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.GridDataSource" />
    public class GlossaryGridDataSource : GridDataSource
    {
        /// <summary>Initializes a new instance of the <see cref="GlossaryGridDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public GlossaryGridDataSource(SettingsBase settings) : base(settings)
        { }

        /// <summary>Gets the attribute filters.</summary>
        /// <param name="token">The token.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>The view filter.</returns>
        protected override ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
        {
            ViewFilter baseFilter = base.GetAttributeFilters(token, filter);

            // Only viewers are restricted to the release states their cycle allows; other roles
            // see every state.
            if (token.Role == Role.Viewer)
            {
                ReleaseCycleBehaviourBase release = token.Context.Behaviours.ReleaseBehaviour;
                // The release cycle is taken from the first configured element type only. An empty
                // type list makes First throw.
                ReleaseCycleElementType cycle = release.GetReleaseCycleElementType(RuleSetHelper.GetPrimaryMappedEntityType(GetElementTypes(token).First(), token.Context).Key);
                ViewFilter[] stateFilters = cycle.ViewerStates
                    .Select(x => new ViewAttributeFilter(cycle.StateAttribute, x, ViewAttributeFilter.ViewAttributeFilterOperator.Equals))
                    .ToArray();
                
                // The caller's filter and the state condition are both required. An entry matching
                // any one viewer state passes.
                return new And(StorageUtility.Yield<ViewFilter>(baseFilter, new Or(stateFilters)));
            }

            return baseFilter;
        }
    }
}
