/*
 * Provides combined-value and data-series outputs through one shared base. Neither subclass adds
 * behaviour, so both inherit provider methods that report an empty value and refuse writes,
 * whatever entity, culture or type is passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Placeholder outputs: always empty and read-only. The settings and the type parameter are not
    /// used.
    /// </summary>
    public abstract class ActivityBasedCostingOutputBase<TValue> : IAttributeValueProvider
    {
        protected ActivityBasedCostingOutputBase(AttributeValueProviderDefinition settings)
        {
        }

        #region IAttributeValueProvider Members

        /// <summary>
        /// Returns false for every entity, culture and type, which matches SetValue throwing.
        /// </summary>
        public bool CanWrite(IContext context,
            IEntity entity,
            CultureInfo culture,
            string type)
        {
            return false;
        }

        /// <summary>
        /// Always null, so the derived combined-value and data-series outputs never produce data.
        /// </summary>
        public object GetValue(IContext context,
            IEntity entity,
            CultureInfo culture,
            string type)
        {
            return null;
        }

        /// <summary>
        /// Reports true unconditionally, which stays consistent with GetValue returning null.
        /// </summary>
        public bool IsEmpty(IContext context,
            IEntity entity,
            CultureInfo culture,
            string type)
        {
            return true;
        }

        public IEnumerable<IStorable> SetValue(IContext context,
            IEntity entity,
            CultureInfo culture,
            string type,
            object value)
        {
            // A caller that skips the CanWrite check gets NotSupportedException here, and no
            // storables are returned.
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// Only passes the settings to the base, so the CombinedValue type argument changes nothing at
    /// run time.
    /// </summary>
    public class ActivityBasedCostingCombinedValueOutput : ActivityBasedCostingOutputBase<CombinedValue>
    {
        public ActivityBasedCostingCombinedValueOutput(AttributeValueProviderDefinition settings)
            : base(settings)
        {
        }
    }

    /// <summary>
    /// Like the combined-value output, it differs from its sibling only in its type argument.
    /// </summary>
    public class ActivityBasedCostingDataSeriesOutput : ActivityBasedCostingOutputBase<DataSeries>
    {
        public ActivityBasedCostingDataSeriesOutput(AttributeValueProviderDefinition settings)
            : base(settings)
        {
        }
    }
}
