/*
 * Exposes a sequence of Filter values; IFacetViewRef inherits it.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public interface IFilters
    {
        IEnumerable<Filter> Filters { get; }
    }
}
