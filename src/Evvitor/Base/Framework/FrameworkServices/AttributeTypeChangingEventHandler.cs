/*
 * Keeps an entity's AT_NAME attribute in step with a changed attribute-type reference and hands
 * back the input value unchanged. A null input clears AT_NAME for every culture. A string that
 * names an attribute type of the current method sets AT_NAME to that type's localized display
 * name, computed per culture. Any other input, or an id the method does not know, leaves AT_NAME
 * as it was.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;



namespace Evvitor.Base.Framework.FrameworkServices
{
    public class AttributeTypeChangingEventHandler : IAttributeChangingEventHandler
    {
        public object? OnValueChange(
            IEntity entity,
            string type,
            CultureInfo? culture,
            object? oldValue,
            object? inputValue,
            HashSet<IEntity>? changedEntities = null)
        {
            
            if (inputValue == null)
            {
                entity.SetAttributeValue("AT_NAME", _ => null);
            }
            else
            {
                var contextService = ServiceLocator.Current.GetService<IContextService>();
                // Null-conditionals let a missing service, context or method simply skip the
                // update.
                var currentMethod = contextService?.Current?.Method;
                if (  inputValue is string refId
                    && currentMethod != null 
                    && currentMethod.AttributeTypes.TryGetValue(refId, out var attributeType))
                {
                    entity.SetAttributeValue("AT_NAME",
                                             c => attributeType.GetLocalizedDisplayName(entity.Storage, c));
                }
            }

            return inputValue;
        }
    }
}
