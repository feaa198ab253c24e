using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders {

    /// <summary>
    /// The feature activation attribute provider.
    /// </summary>
    public class FeatureFlagAttributeValueProvider : IAttributeValueProvider {

        /// <summary>
        /// The feature activation attribute type.
        /// </summary>
        private const string ATTRIBUTE_KEY = "ATX_FEATURE_ACTIVATION";

        /// <summary>
        /// The value for a disabled feature.
        /// </summary>
        private const string STATE_DISABLED = "AVTX_FEATURE_ACTIVATION_DISABLED";

        /// <summary>
        /// The value for an activated feature.
        /// </summary>
        private const string STATE_ACTIVATED = "AVTX_FEATURE_ACTIVATION_ACTIVATED";

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute can be written.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to validate.</param>
        /// <param name="culture">The culture to validate.</param>
        /// <param name="type">The attribute type to validate.</param>
        /// <returns>Always <c>true</c>.</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return true;
        }

        /// <summary>
        /// Returns the value for the specified attribute of the current entity, based on the specified context.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to get the attribute value for.</param>
        /// <param name="culture">The culture to get the attribute value for.</param>
        /// <param name="type">The attribute type to get the value for.</param>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {
            var item = entity as ItemProxy;
            if (item == null) {
                return default(object);
            }
            var stateAttribute = item.OriginItem.GetAttribute(type, culture);
            return stateAttribute?.Value;
        }

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute is empty or not.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="type">The attribute type.</param>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            // Never reported as empty, so the activation state is always shown.
            return false;
        }

        /// <summary>
        /// Sets the value for the specified attribute of the current entity, based on the specified context.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to set the attribute value for.</param>
        /// <param name="culture">The culture to set the attribute value for.</param>
        /// <param name="type">The attribute type to set the value for.</param>
        /// <param name="value">The attribute value to set.</param>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            // Only the ATX_FEATURE_ACTIVATION type is handled; any other type stores nothing. The
            // case of the type name does not matter.
            if (!string.Equals(ATTRIBUTE_KEY, type, System.StringComparison.OrdinalIgnoreCase)) {
                return Enumerable.Empty<IStorable>();
            }

            if (entity is ItemProxy item) {
                // The value is compared as text, ignoring case. A value that matches neither state
                // changes nothing, yet the entity is still returned as stored.
                if (STATE_DISABLED.Equals($"{value}", System.StringComparison.OrdinalIgnoreCase)) {
                    context.DeactivateFeature(item);
                }

                if (STATE_ACTIVATED.Equals($"{value}", System.StringComparison.OrdinalIgnoreCase)) {
                    context.ActivateFeature(item);
                }

                return StorageUtility.YieldThis<IEntity>(entity);
            }
            return Enumerable.Empty<IStorable>();
        }
    }
}
