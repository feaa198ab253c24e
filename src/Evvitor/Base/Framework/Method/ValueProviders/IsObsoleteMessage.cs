/*
 * Produces the IsObsoleteMessage resource text when the release behaviour's
 * GetAssociatedObsoleteContainers check returns false for the entity, and null otherwise. When the
 * entity is a dialog proxy, the check runs on its base entity instead. IsEmpty is true exactly
 * when no message is produced. Writing throws NotSupportedException.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class IsObsoleteMessage : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            ReleaseCycleBehaviourBase releaseBehaviour = context.Behaviours.ReleaseBehaviour;

            // A dialog proxy is resolved to its base entity by trying the base key, then the
            // base-version key, then the base-context key. Any other entity is checked directly.
            var baseEntity = entity is IItem model && model.Kind == ItemKind.DialogProxy
                ? entity.GetBaseEntity("application/x-attribute.base-key")
                  ?? entity.GetBaseEntity("application/x-attribute.base-version-key")
                  ?? entity.GetBaseEntity("application/x-attribute.base-context-key")
                : entity;

            if (!releaseBehaviour.GetAssociatedObsoleteContainers(
                    baseEntity,
                    null,
                    1))
            {
                return Resources.IsObsoleteMessage;
            }

            // A null string marks "no message", and IsEmpty relies on that.
            return default(string);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // IsEmpty calls GetValue, so it runs the same release-behaviour check again.
            return this.GetValue(context, entity, culture, type) == null;
        }

        public System.Collections.Generic.IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            CultureInfo culture,
            string type,
            object value)
        {
            throw new NotSupportedException();
        }
    }
}
