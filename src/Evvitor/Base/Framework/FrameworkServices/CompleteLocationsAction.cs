/*
 * Sets up the shared completion action to read the selected item's "OrganizationFilters" context
 * and add, to its "LocationFilters" context, the containers of connected items of the two listed
 * location item types.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CompleteLocationsAction : CompleteRelatedContextFromRelatedContext
    {
        static string[] ITEMTYPES = new string[] { "OTX_LOC_CONTAINER", "OT_LOC" };
        static string LOCATIONSRELATEDCONTEXT = "LocationFilters";
        static string ORGANIZATIONSRELATEDCONTEXT = "OrganizationFilters";

        internal override IEnumerable<string> ConnectedItemTypes => ITEMTYPES;
        internal override string SourceContextName => ORGANIZATIONSRELATEDCONTEXT;
        internal override string TargetContextName => LOCATIONSRELATEDCONTEXT;
    }
}
