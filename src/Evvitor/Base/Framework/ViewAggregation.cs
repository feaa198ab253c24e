using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a rule view query aggregation.
    /// </summary>
    /// <seealso cref="ViewFilter" />
    public class ViewAggregation : ViewFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewAggregation"/> class.
        /// </summary>
        /// <param name="filters">The filters.</param>
        /// <param name="aggregation">The aggregation.</param>
        public ViewAggregation(IEnumerable<ViewFilter> filters, FilterAggregation aggregation)
        {
            // Null entries in the list are dropped; a null list goes through CheckNull.
            FilterAggregation = aggregation;
            Filters = filters.CheckNull().ExcludeNullValues();
        }

        /// <summary>
        /// Gets all keys of this filter.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public override IEnumerable<string> AllKeys => Filters.CheckNull().SelectMany(f => f.AllKeys).Distinct();

        /// <summary>
        /// Gets the filter aggregation.
        /// </summary>
        /// <value>
        /// The filter aggregation.
        /// </value>
        public FilterAggregation FilterAggregation { get; private set; }

        /// <summary>
        /// Gets the filters.
        /// </summary>
        /// <value>
        /// The filters.
        /// </value>
        public IEnumerable<ViewFilter> Filters { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty => Filters.IsEmpty();

        /// <summary>
        /// Checks an entity with the filter.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// True if the entity matches.
        /// </returns>
        public override bool IsMatch(IEntity entity, CultureInfo culture)
        {
            switch (FilterAggregation)
            {
                case FilterAggregation.And:
                    // An empty And matches every entity and an empty Or matches none, following
                    // All and Any.
                    return Filters.All(f => f.IsMatch(entity, culture));
                case FilterAggregation.Or:
                    return Filters.Any(f => f.IsMatch(entity, culture));
                default:
                    // Unknown aggregation values match nothing.
                    return false;
            }
        }

        /// <summary>
        /// Resolves the system values.
        /// </summary>
        /// <param name="contextToken">The context token.</param>
        internal override void ResolveSystemValues(IContextToken contextToken)
        {
            // Propagated to every child so nested attribute filters get their system values.
            foreach (var filter in Filters)
            {
                filter.ResolveSystemValues(contextToken);
            }
        }
    }
}
