/*
 * Builds a warning text with one line for each configured date or time attribute whose value on
 * the entity lies in the past. The provider is read-only: CanWrite returns false and SetValue
 * throws. GetValue and IsEmpty both start from the release behaviour in the context, and without
 * it or an entity they report nothing to show (null or true). GetValue also stays silent while the
 * entity is in one of its cycle element type's viewer states. IsEmpty counts the entity as empty
 * once it has left its cycle element type's initial state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides warning information when a DateTime entered in values passes
    /// </summary>
    public class DateTimePastWarning : IAttributeValueProvider
    {
        /// <summary>
        /// List of date time attribute candidates used in this provider
        /// </summary>
        private readonly IEnumerable<IAttributeType> _dateTimeAttributeTypes;

        #region IAttributeValueProvider Members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <summary>
        /// Search for passed cycle element entities and return warnings for item versions in specified cycle elements and attribute values
        /// </summary>
        public object? GetValue([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
            if (entity == null || releaseBehaviour == null)
            {
                return null;
            }

            var ceType = releaseBehaviour.GetReleaseCycleElementType(entity);

            if (ceType != null && releaseBehaviour.IsInStates(entity, ceType.ViewerStates))
            {
                return null;
            }

            var now = DateTime.Now;
            var warningBuilder = new StringBuilder();

            foreach (var candidate in _dateTimeAttributeTypes)
            {
                // A culture-invariant attribute is read with the invariant culture, so a value
                // stored once for all cultures is found whatever culture the caller passes.
                var attributeValue = entity.GetAttributeValue<DateTime>(candidate.Key, candidate.IsInvariantCulture ? CultureInfo.InvariantCulture : culture);

                // An unset attribute comes back as default(DateTime), which is DateTime.MinValue,
                // and is skipped rather than reported as past.
                if (attributeValue == default(DateTime))
                {
                    continue;
                }

                // The comparison depends on the data type. Date compares calendar days only, Time
                // compares the time of day only, and Timestamp compares the full value. For
                // example, a Time value of 08:00 counts as past at 09:15 on any day. Other data
                // types never warn.
                var isDatePast = candidate.DataType switch
                {
                    AttributeDataType.Date => attributeValue.Date < now.Date,
                    AttributeDataType.Time => attributeValue.TimeOfDay < now.TimeOfDay,
                    AttributeDataType.Timestamp => attributeValue < now,
                    _ => false
                };

                if (isDatePast)
                {
                    // The resource text is filled with the attribute's display value and its
                    // localized name, and each warning ends with a newline.
                    warningBuilder.AppendFormat(Resources.DateTimeAttributePastWarning, entity.GetAttributeValueForDisplay(candidate.Key, culture), candidate.GetLocalizedDisplayName(context.Storage, culture)).AppendLine();
                }
            }

            // When no candidate is past, an empty string is returned rather than null.
            return warningBuilder.ToString();
        }

        public bool IsEmpty([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
            if (entity == null || releaseBehaviour == null)
            {
                return true;
            }

            var ceType = releaseBehaviour.GetReleaseCycleElementType(entity);
            if (ceType != null && !releaseBehaviour.IsInState(entity, ceType.InitialState))
            {
                return true;
            }

            // No dates are compared here. Any candidate attribute present on the entity makes the
            // result non-empty, even when GetValue would produce an empty string.
            return entity.GetAttributes(_dateTimeAttributeTypes.Select(t => t.Key)).IsEmpty();
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
