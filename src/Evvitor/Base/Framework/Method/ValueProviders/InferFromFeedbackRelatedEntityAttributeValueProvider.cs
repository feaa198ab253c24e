/*
 * Reads a configured attribute from the entity that a feedback item refers to. GetValue resolves
 * the related entity through the feedback behaviour and looks up the attribute type in the method
 * model. When the related entity has no value, it falls back to that entity's last version under
 * the Editor role. IsEmpty reruns GetValue and judges the result with the attribute type's own
 * emptiness rule.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class InferFromFeedbackRelatedEntityAttributeValueProvider : IAttributeValueProvider
    {
        private readonly string _attributeType;

        public InferFromFeedbackRelatedEntityAttributeValueProvider(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
            {
                // The AttributeType value is taken as is; a blank value is rejected later by
                // GetValue.
                _attributeType = settings.TryGetValue("AttributeType", out var keyValueSetting)
                    ? keyValueSetting.Value
                    : null;
            }
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        /// <summary>
        /// Returns null in four cases: no attribute type configured, a non-item entity, a feedback
        /// item without a related entity, or an attribute type unknown to the method.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            if (string.IsNullOrWhiteSpace(_attributeType))
                return null;

            if (!(entity is IItem item))
                return null;

            var relatedEntity = context.Behaviours.FeedbackBehaviour.GetRelatedEntityFromFeedback(item);
            if (relatedEntity == null)
                return null;

            if (!context.Method.TryGetAttributeType(_attributeType, out var attributeType))
                return null;

            var value = relatedEntity.GetAttributeValue(attributeType);

            // A null value on the related entity triggers a lookup of its last version as Editor,
            // using the storage's current user. If that version or its value is missing, the
            // result stays null.
            return value ?? context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(
                       relatedEntity,
                       Role.Editor,
                       context.Storage.CurrentUserEntity,
                       LastVersionStrategy.DetectFromRole)?.GetAttributeValue(attributeType);
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // Each call runs GetValue once, so the feedback and version lookups
                            // are repeated. When the type cannot be resolved, only a null result
                            // counts as empty.
                            return context.Method.TryGetAttributeType(_attributeType, out var attributeType)
                       ? attributeType.IsEmpty(GetValue(context, entity, culture, type))
                       : GetValue(context, entity, culture, type) == null;
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            System.Globalization.CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
