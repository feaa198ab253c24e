using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a filter by attribute.
    /// </summary>
    /// <seealso cref="ViewFilter" />
    public class ViewAttributeFilter : ViewFilter
    {
        /// <summary>
        /// The system filters.
        /// </summary>
        private Dictionary<string, Func<IEntity, string, CultureInfo, bool>> _systemFilters;

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewAttributeFilter"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="op">The operator.</param>
        public ViewAttributeFilter(string key, object value, ViewAttributeFilterOperator op = ViewAttributeFilterOperator.Equals)
        {
            Key = key;
            Value = value;
            Operator = op;
            _systemFilters = null;
        }

        /// <summary>
        /// Represents the operator of an attribute filter.
        /// </summary>
        public enum ViewAttributeFilterOperator
        {
            Equals = 0,
            Contains = 1,
            StartsWith = 2,
            EndsWith = 3,
            IsNullOrWhitespace = 4,
            IsNotNullOrWhitespace = 5,
            NotEqual = 6,
        }

        /// <summary>
        /// Gets all keys of this filter.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public override IEnumerable<string> AllKeys { get { yield return SaveKey; } }

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public string Key { get; set; }

        /// <summary>
        /// Gets the operator.
        /// </summary>
        /// <value>
        /// The operator.
        /// </value>
        public ViewAttributeFilterOperator Operator { get; private set; }

        /// <summary>
        /// Gets the save key.
        /// </summary>
        /// <value>
        /// The save key.
        /// </value>
        public string SaveKey => "[" + Key?.Replace("[", string.Empty).Replace("]", string.Empty) + "]";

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
        public override bool IsMatch(IEntity entity, CultureInfo culture)
        {
            // System filters are used only after ResolveSystemValues has run and only when Value
            // is a registered system key such as "[ME]"; otherwise Value is compared literally.
            if ((_systemFilters != null) && (Value is string systemKey) && _systemFilters.ContainsKey(systemKey))
            {
                return _systemFilters[systemKey].Invoke(entity, Key, culture);
            }

            // The culture specific value is tried first, then the value without culture (invariant). A null
            // entity gives a null value instead of throwing.
            var currentValue = entity?.GetAttributeValue(Key, culture);
            if (currentValue == null)
            {
                currentValue = entity?.GetAttributeValue(Key, CultureInfo.InvariantCulture);
            }

            // A null Value formats to an empty string.
            var value = $"{Value}";
            switch (Operator)
            {
                // With an empty search value, Contains, StartsWith and EndsWith only test that the
                // attribute has a value. E.g. Value "ab" matches "xABy" for Contains because the
                // comparison ignores case.
                case ViewAttributeFilterOperator.Contains: return string.IsNullOrEmpty(value) ? currentValue != null : $"{currentValue}".Contains(value, StringComparison.OrdinalIgnoreCase);
                case ViewAttributeFilterOperator.StartsWith: return string.IsNullOrEmpty(value) ? currentValue != null : $"{currentValue}".StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case ViewAttributeFilterOperator.EndsWith: return string.IsNullOrEmpty(value) ? currentValue != null : $"{currentValue}".EndsWith(value, StringComparison.OrdinalIgnoreCase);
                case ViewAttributeFilterOperator.IsNullOrWhitespace: return string.IsNullOrWhiteSpace($"{currentValue}");
                case ViewAttributeFilterOperator.IsNotNullOrWhitespace: return !string.IsNullOrWhiteSpace($"{currentValue}");
                // Equals and any unknown operator compare ordinal ignoring case; a null attribute
                // equals an empty Value.
                default: return StringComparer.OrdinalIgnoreCase.Equals($"{currentValue}", value);
            }
        }

        /// <summary>
        /// Resolves the system values.
        /// </summary>
        /// <param name="contextToken">The context token.</param>
        internal override void ResolveSystemValues(IContextToken contextToken)
        {
            // A new table is built on each call, so the closures use the latest token. Keys are
            // matched ignoring case.
            _systemFilters = new Dictionary<string, Func<IEntity, string, CultureInfo, bool>>(StringComparer.InvariantCultureIgnoreCase);

            _systemFilters.Add("[ME]", (e, k, c) =>
            {
                var user = contextToken.User;
                // Falls back to the invariant culture when the culture specific origin key is
                // null.
                var value = RelatedEntitiesContext.GetOriginKey(e, k, c) ?? RelatedEntitiesContext.GetOriginKey(e, k, CultureInfo.InvariantCulture);
                return user.OriginKey.Equals(value);
            });

            _systemFilters.Add("[ISNEW]", (e, k, c) =>
            {
                // A missing culture specific date falls back to the plain value. The entity is new
                // when fewer days than the configured "Filter.Settings.IsNewInDays" have passed in
                // the context's time zone, e.g. 2.5 days against 3 matches.
                var value = e.GetAttributeValue<DateTime?>(k, c) ?? e.GetAttributeValue<DateTime>(k);
                var diff = CommonUtility.TimeZoneNow(contextToken.Context.TimeZone).Subtract(value);
                return diff.TotalDays < contextToken.Context.Properties.GetValue<int>("Filter.Settings.IsNewInDays");
            });
        }
    }
}
