/*
 * Produces a message for a diagram linked to a variant that one of its base process's versions has
 * connected. In that case the attribute type's localized description is returned, otherwise null.
 * The base process is found through the entity's base context key and its container through the
 * release behaviour. Each version container's connected variant key is then compared with the
 * variant's origin key. IsEmpty reuses GetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class VariantMessageProvider : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) 
        {
            // A diagram without linked items gives no message.
            var linkedItems = (entity as IDiagram).GetLinkedItems();

            if (linkedItems.IsEmpty())
            {
                return null;
            }

            // The release behaviour must derive from ReleaseCycleBehaviourBase; any other
            // implementation makes this cast throw.
            var rules = (ReleaseCycleBehaviourBase)context.Behaviours.ReleaseBehaviour;

            var baseContextKey = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.base-context-key", CultureInfo.InvariantCulture);

            if (string.IsNullOrEmpty(baseContextKey))
            {
                return null;
            }

            // An entity without a base context key, or one whose key loads nothing, gives no
            // message.
            var baseProcess = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, baseContextKey);

            if (baseProcess == null)
            {
                return null;
            }

            var baseProcessContainer = rules.GetElementContainer(baseProcess);
            if (baseProcessContainer is null)
            {
                return null;
            }

            // SingleOrDefault gives null when no linked item is a variant and throws when more
            // than one is.
            var variant = (entity as IDiagram)?.GetLinkedItems().Where(i => i.IsVariant()).SingleOrDefault();

            var baseProcessVersionContainers = rules.GetVersionContainers(baseProcessContainer);

            // Compares connected variant keys with the variant's origin key. Without a variant
            // there is no match.
            var hasConnectedVariant = variant != null && baseProcessVersionContainers.Any(vc => VariantMetaData.GetConnectedVariant(context.Storage, vc)?.Key == variant.OriginKey);

            if (!hasConnectedVariant)
            {
                return null;
            }

            // The message is the attribute type's description in the requested culture; an
            // attribute type the method does not know yields null.
            if (MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return attributeType.GetLocalizedDisplayName(context.Storage, culture, CultureVariant.Description, null);
            }

            return null;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Check if we have an attribute type
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                // No attribute type - we have no chance to check the value
                //
                // Simply compare it to null (the value needs to be there anyway, so only null means it is empty)
                return this.GetValue(context, entity, culture, type) == null;
            }

            // GetValue runs its full lookup again here on every call.
            return AttributeUtility.IsEmpty(attributeType, this.GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) 
            => throw new NotSupportedException();
    }
}
