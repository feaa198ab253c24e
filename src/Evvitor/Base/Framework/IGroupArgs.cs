using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Allows to group by attribute values.
    /// </summary>
    public interface IGroupArgs : ICommandArgs
    {
        /// <summary>
        /// Culture used to group by attribute value if grouping is by attribute value and if
        /// grouping is by textkey.
        /// </summary>
        CultureInfo Culture { get; }

        /// <summary>
        /// Type of entities to group by. If EntityTypeFilter and EntityTypeStringFilter is supplied,
        /// a set union is made.
        /// </summary>
        IEnumerable<Type> EntityTypeFilter { get; }
        /// <summary>
        /// If true, attributes with null values are excluded.
        /// </summary>
        bool ExcludeNullValues { get; }

        /// <summary>
        /// Collection of attribute types.
        /// </summary>
        IEnumerable<string> GroupByAttributes { get; }

        /// <summary>
        /// Optional bounds on group counts; null means unbounded.
        /// </summary>
        int? MaxGroupCount { get; }

        int? MinGroupCount { get; }

        /// <summary>
        /// Result of grouping. Each tuple is (group, count).
        /// </summary>
        IEnumerable<Tuple<object, int>> Result { get; set; }

        /// <summary>
        /// Type of entities to group by. If EntityTypeFilter and EntityTypeStringFilter is supplied,
        /// a set union is made.
        /// </summary>
        IEnumerable<string> TypeStringFilter { get; }
    }
}
