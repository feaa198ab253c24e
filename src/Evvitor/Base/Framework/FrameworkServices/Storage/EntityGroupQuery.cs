/*
 * Arguments for grouping entities: filters by type and type string, one or more attribute names to
 * group by, optional lower and upper group counts, a culture and whether null values are excluded.
 * Result is filled with pairs of an object and an int. The single-attribute constructor wraps its
 * name with YieldThis and forwards to the list constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class EntityGroupQuery : IGroupArgs
    {
        #region Public Constructors

        /// <summary>
        /// Chains to the list overload, so both constructors end up with identical state.
        /// </summary>
        public EntityGroupQuery(
            IEnumerable<Type> entityTypeFilter = null,
            IEnumerable<string> typeStringFilter = null,
            string groupByAttribute = null,
            int? minGroupCount = null,
            int? maxGroupCount = null,
            CultureInfo culture = null,
            bool excludeNullValues = false)
            : this(entityTypeFilter, typeStringFilter, groupByAttribute.YieldThis(), minGroupCount, maxGroupCount, culture, excludeNullValues)
        {
        }

        public EntityGroupQuery(
            IEnumerable<Type> entityTypeFilter = null,
            IEnumerable<string> typeStringFilter = null,
            IEnumerable<string> groupByAttributes = null,
            int? minGroupCount = null,
            int? maxGroupCount = null,
            CultureInfo culture = null,
            bool excludeNullValues = false)
        {
            // Arguments are stored as given: no filter is normalized or copied, so a null filter
            // stays null here.
            EntityTypeFilter = entityTypeFilter;
            TypeStringFilter = typeStringFilter;
            GroupByAttributes = groupByAttributes;
            MinGroupCount = minGroupCount;
            MaxGroupCount = maxGroupCount;
            Culture = culture;
            ExcludeNullValues = excludeNullValues;
        }

        #endregion Public Constructors

        #region Public Properties

        public Type CommandType { get { return typeof(IGroupArgs); } }

        public CultureInfo Culture { get; }

        public IEnumerable<Type> EntityTypeFilter { get; }

        public bool ExcludeNullValues { get; }

        public IEnumerable<string> GroupByAttributes { get; }

        public int? MaxGroupCount { get; }

        public int? MinGroupCount { get; }

        /// <summary>
        /// Together with SupportedCommandTypes, the only properties settable after construction.
        /// </summary>
        public IEnumerable<Tuple<object, int>> Result { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        public IEnumerable<string> TypeStringFilter { get; }

        #endregion Public Properties
    }
}
