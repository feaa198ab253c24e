/*
 * Passes a selection through the release-cycle validation, then rebuilds it around a token whose
 * filters are extended with "RoleEntries", copying every other key and the route data unchanged.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class RoleEntryDetailContentDataSource : ReleaseCycleDataSource
    {

        public RoleEntryDetailContentDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override FacetViewSelection ValidateSelection(FacetViewSelection selection)
        {
            // A null selection stays null instead of reaching the base.
            if (selection == null)
            {
                return null;
            }

            // A null result from the base falls back to the original selection, so the filter is
            // still added.
            var validatedSelection = base.ValidateSelection(selection) ?? selection;
            var roleEntryToken = ContextToken.CreateContextTokenWithExtendedFilters(validatedSelection.Token, new[] { "RoleEntries" });

            return new FacetViewSelection(
                roleEntryToken,
                validatedSelection.ContextKey,
                validatedSelection.SelectionKey,
                validatedSelection.VariantKey,
                validatedSelection.VersionKey,
                validatedSelection.SelectionKeys,
                validatedSelection.RouteData);

        }
    }
}
