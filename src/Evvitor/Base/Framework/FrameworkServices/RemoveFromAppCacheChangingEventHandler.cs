/*
 * Attribute-changing handler that evicts one entry from the context's application cache on each
 * value change and passes the new value through unchanged. The constructor reads the cache key
 * once from the AppCacheKey setting.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Collections.Generic;

using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Method;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class RemoveFromAppCacheChangingEventHandler : IAttributeChangingEventHandler
    {

        public RemoveFromAppCacheChangingEventHandler(IContext context, AttributeChangingEventHandlerDefinition settings)
        {    
            _context = context;

            if (!settings.TryGetValue("AppCacheKey", out var setting))
            {
                throw new InvalidOperationException("The setting AppCacheKey is missing on RemoveFromAppCacheChangingEventHandler.");
            }
            _appCacheKey = setting.Value;
        }

        public object OnValueChange(
            IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue,
            HashSet<IEntity> changedEntities = null)
        {
            // When there is no context or cache, this does nothing; a key that is not cached is
            // ignored, and the removed entry is discarded.
            _context?.Cache?.TryRemove(_appCacheKey, out _);

            return inputValue;
        }

        private readonly string _appCacheKey;

        private readonly IContext _context;

    }
}
