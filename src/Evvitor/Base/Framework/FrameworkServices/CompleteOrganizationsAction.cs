/*
 * Sets up the shared completion action in the opposite direction from the locations one: it reads
 * "LocationFilters" and adds, to "OrganizationFilters", the containers of connected items of the
 * two listed organization-unit item types.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CompleteOrganizationsAction:CompleteRelatedContextFromRelatedContext
    {
        static string[] ITEMTYPES = new string[] { "OTX_ORG_UNIT_CONTAINER", "OT_ORG_UNIT" };
        static string LOCATIONSRELATEDCONTEXT = "LocationFilters";
        static string ORGANIZATIONSRELATEDCONTEXT = "OrganizationFilters";

        internal override IEnumerable<string> ConnectedItemTypes => ITEMTYPES;
        internal override string SourceContextName => LOCATIONSRELATEDCONTEXT;
        internal override string TargetContextName => ORGANIZATIONSRELATEDCONTEXT;
    }
}
