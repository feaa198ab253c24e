/*
 * Builds a conjunction of view filters by passing the And mode to ViewAggregation. Combine first
 * removes null entries. It returns null when nothing is left and returns a lone filter itself, so
 * a single filter is never wrapped in an And.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework
{
    public class And : ViewAggregation
    {
        public And(IEnumerable<ViewFilter> filters) : base(filters, FilterAggregation.And)
        {
        }

        public And(params ViewFilter[] filters) : base(filters, FilterAggregation.And)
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
            // Only two or more remaining filters reach this point; for example {a, null, b}
            // becomes And(a, b).
            return new And(filters);
        }
    }
}
