using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    using Evvitor.Base.Framework.Services.ContextService;
    
    using System.Globalization;

    /// <summary>
    /// OnValueChanging event which invokes the origin entity attribute changing event, notifying other selections.
    /// </summary>
    internal class ResetChainingAttributeValueChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly IContext _context;
        private readonly string _attributeType;

        public ResetChainingAttributeValueChangingEventHandler(IContext context, SettingsBase settings)
        {
            _context = context;
            // A present but empty setting is rejected the same way as a missing one.
            _attributeType = settings.TryGetValue("AttributeType", out var setting) ? setting.Value : null;

            if (string.IsNullOrEmpty(_attributeType))
                throw new ArgumentException("The AttributeType must be set!");
        }

        /// <summary>
        /// Invokes the origin entity attribute changing event, and reset chaning selected attribute.
        /// </summary>
        /// <param name="entity">target entity</param>
        /// <param name="type">type name of changed attribute</param>
        /// <param name="oldValue">old attribute value</param>
        /// <param name="inputValue">new attribute value</param>
        public object OnValueChange(IEntity entity , string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            // Edits on anything other than a proxy with an origin pass the input through unchanged
            // and reset nothing.
            if (entity is not EntityProxy massEditProxy || massEditProxy.OriginEntity == null)
            {
                return inputValue;
            }

            // The value is written to the origin first so its own change handling runs. Then the
            // configured attribute on the proxy is cleared, which holds choices that depend on the
            // changed value.
            StorageUtility.SetAttributeValue(massEditProxy.OriginEntity, type, culture, inputValue, null);
            StorageUtility.SetAttributeValue(entity, _attributeType, culture, null, null);
            return inputValue;
        }
    }
}
