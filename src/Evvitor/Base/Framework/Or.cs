/*
 * Builds a disjunction of view filters by passing the Or mode to ViewAggregation. Combine drops
 * null entries first. It returns null when none are left and the filter itself when only one is
 * left.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework
{
    public class Or : ViewAggregation
    {
        public Or(IEnumerable<ViewFilter> filters) : base(filters, FilterAggregation.Or)
        {
        }

        public Or(params ViewFilter[] filters) : base(filters, FilterAggregation.Or)
        {
        }

        public static ViewFilter Combine(params ViewFilter[] filters)
        {
            return Combine((IEnumerable<ViewFilter>)filters);
        }

        public static ViewFilter Combine(IEnumerable<ViewFilter> filters)
        {
            filters = filters.CheckNull().ExcludeNullValues();
            if (filters.IsEmpty())
            {
                return null;
            }
            if (filters.One())
            {
                return filters.First();
            }
            // Only two or more non-null filters reach this point; for example Combine(null, a)
            // returns a itself, not an Or.
            return new Or(filters);
        }
    }
}
