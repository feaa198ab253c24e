using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Controls a feedback flag on process proxies. The flag may only be true while the linked
    /// process allows feedback association.
    /// </summary>
    public class AssociateRequest : IAttributeValueProvider
    {
        private readonly FeedbackBehaviour _feedbackBehaviour;
        private readonly Services.ReleaseCycleBehaviourBase _releaseBehaviour;

        /// <summary>
        /// The behaviours are captured from the constructing context, so later calls use them even
        /// when a different context is passed in.
        /// </summary>
        public AssociateRequest(IContext context, ProviderSetting<IAttributeValueProvider> settings)
        {
            this._releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            this._feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
        }

        /// <summary>
        ///     Gets a value indicating whether this instance can write.
        /// </summary>
        /// <returns></returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            if (culture == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            if (entity is not IItem item)
            {
                return false;
            }

            if (!this._feedbackBehaviour.IsFeedback(item))
            {
                return false;
            }

            // If we're able to find the Process and it's version using the feedback relationship, we're done
            if (this._feedbackBehaviour.GetRelatedEntityFromFeedback(context, item) != null)
            {
                return true;
            }

            // Otherwise, the Process Container depending on "application/x-attribute.base-context-key" needs to be in Maintenance or In Review
            var baseContextKey = item.GetAttributeValue<string>("application/x-attribute.base-context-key");
            if (string.IsNullOrWhiteSpace(baseContextKey))
            {
                // No base context key
                return false;
            }

            var baseEntity = item.Storage.LoadByOriginKey<IEntity>(baseContextKey);
            if (baseEntity == null)
            {
                // We are not connected to any entity
                return false;
            }

            // Feedback without a direct relation is writable only when its base entity is under
            // release management.
            return this._releaseBehaviour.IsUnderReleaseManagement(baseEntity);
        }

        /// <summary>
        ///     Gets the value.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (entity == null)
            {
                return null;
            }

            // Process Proxy
            if (entity is not EntityProxy { OriginEntity: { } originEntity })
            {
                return null;
            }

            // Check whether the attribute is already filled
            var attribute = originEntity.GetAttribute(type, culture);
            if (attribute == null)
            {
                // With no stored value, the default is whether the flag could currently be set.
                return this.CanWrite(context, entity, culture, type);
            }

            // Assumes the stored value is a bool; any other type throws on the cast.
            var flag = (bool)attribute.Value;

            // If the flag was already set, we take care that no one is able to set the flag when the given process does not allow it
            if (flag && !this.CanWrite(context, entity, culture, type))
            {
                return false;
            }

            return flag;
        }

        /// <summary>
        ///     Determines whether the specified entity is empty.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // We cannot store any values in that entity
            if (entity == null)
            {
                return true;
            }

            // Process Proxy
            if (entity is not EntityProxy { OriginEntity: { } originEntity })
            {
                return true;
            }

            // Non-empty for any proxy, even when no value is stored, because GetValue then
            // supplies a computed default.
            return false;
        }

        /// <summary>
        ///     Sets the value.
        /// </summary>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (entity == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            // Process Proxy
            return entity is EntityProxy { OriginEntity: { } originEntity }
                ? StorageUtility.SetAttributeValue(originEntity, type, culture, value)
                : Enumerable.Empty<IStorable>();
        }
    }
}
