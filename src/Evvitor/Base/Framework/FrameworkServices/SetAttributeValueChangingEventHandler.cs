/*
 * Makes a change to one attribute also set a configured attribute, either to a fixed value or to
 * the entered value. The constructor checks the AttributeType setting and picks the cultures to
 * write. OnValueChange writes the target in each of those cultures and leaves the entered value as
 * it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class SetAttributeValueChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly string _attributeType;
        private readonly IEnumerable<CultureInfo> _cultures;
        private readonly string _targetValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetAttributeValueChangingEventHandler"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <exception cref="ArgumentException">The attribute type is not set or not known to the method.</exception>
        public SetAttributeValueChangingEventHandler(IContext context, SettingsBase settings)
        {
            // AttributeType must be non-empty and defined in the method's attribute types, or
            // construction throws ArgumentException; the Value setting is optional.
            _attributeType = settings.TryGetValue("AttributeType", out var setting) ? setting.Value : null;
            if (string.IsNullOrEmpty(_attributeType))
            {
                throw new ArgumentException("The AttributeTypes must be set!");
            }

            if (!context.Method.AttributeTypes.TryGetValue(_attributeType, out var attributeTypeDefinition))
            {
                throw new ArgumentException($"The AttributeType '{_attributeType}' is not known to the method.");
            }

            _targetValue = settings.TryGetValue("Value", out setting) ? setting.Value : null;

            // Invariant attributes are written once, in the invariant culture; all others are
            // written once per data culture of the context.
            _cultures = !attributeTypeDefinition.IsInvariantCulture ? context.DataCultures : Utilities.StorageUtility.YieldThis(CultureInfo.InvariantCulture);
        }

        /// <inheritdoc />
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue,
            HashSet<IEntity> changedEntities = null)
        {
            // The culture argument is ignored. With Value set to X, entering Y into another
            // attribute on a type localized in two cultures sets the target to X in both and still
            // returns Y. Without Value, the target gets Y in both cultures.
            foreach (var currentCulture in _cultures)
            {
                Utilities.StorageUtility.SetAttributeValue(entity, _attributeType, currentCulture, _targetValue ?? inputValue);
            }
            return inputValue;
        }
    }
}
