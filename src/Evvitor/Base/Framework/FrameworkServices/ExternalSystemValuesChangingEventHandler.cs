using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#if FULL_ASSEMBLY
namespace Evvitor.Base.Framework.FrameworkServices
#else
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
#endif
{
    internal class ExternalSystemValuesChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly HashSet<string> _cascadingChildren;
        private readonly IContext _context;

        public ExternalSystemValuesChangingEventHandler(IContext context, SettingsBase settings)
        {
            _context = context;
            _cascadingChildren = settings.TryGetValue("CascadingChildren", out var value) ? value.SplitValueToHashSet() : new HashSet<string>();
        }

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            var context = _context ?? (entity as Storage.ApplicationLayer.EntityProxy)?.Context;
            if (context == null)
            {
                return inputValue;
            }

            if (!context.Method.AttributeTypes.TryGetValue(type, out var attributeType))
            {
                return inputValue;
            }

            if (StorageUtility.ValueEquals(attributeType.DataType, oldValue, inputValue))
            {
                return inputValue;
            }

            foreach (var child in _cascadingChildren)
            {
                entity.SetAttributeValue(child);
            }

            return inputValue;
        }
    }
}
