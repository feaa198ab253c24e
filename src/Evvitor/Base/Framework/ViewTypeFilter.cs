using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a filter by entity type.
    /// </summary>
    /// <seealso cref="ViewFilter" />
    public class ViewTypeFilter : ViewFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewTypeFilter"/> class.
        /// </summary>
        /// <param name="types">The types.</param>
        public ViewTypeFilter(params string[] types) : this((IEnumerable<string>)types)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewTypeFilter"/> class.
        /// </summary>
        /// <param name="types">The types.</param>
        public ViewTypeFilter(IEnumerable<string> types)
        {
            // Duplicate type names are collapsed, but the set compares case sensitively; matching
            // in IsMatch ignores case.
            Types = types.ToHashSet();
        }

        /// <summary>
        /// Gets all keys of this filter.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public override IEnumerable<string> AllKeys => Enumerable.Empty<string>();

        /// <summary>
        /// Gets the types.
        /// </summary>
        /// <value>
        /// The types.
        /// </value>
        public IEnumerable<string> Types { get; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value { get; set; }

        /// <summary>
        /// Checks an entity with the filter.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// True if the entity matches.
        /// </returns>
        public override bool IsMatch(IEntity entity, CultureInfo culture) => Types.Contains(entity.Type, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the system values.
        /// </summary>
        /// <param name="contextToken">The context token.</param>
        internal override void ResolveSystemValues(IContextToken contextToken)
        {
        }
    }
}
