using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices;

/// <summary>
/// Class EntityTypeChangingEventHandler.
/// Implements the <see cref="Evvitor.Base.Framework.Method.IAttributeChangingEventHandler" />
/// </summary>
/// <seealso cref="Evvitor.Base.Framework.Method.IAttributeChangingEventHandler" />
public class EntityTypeChangingEventHandler : IAttributeChangingEventHandler
{
    /// <summary>Called when [value change].</summary>
    /// <param name="entity">The entity.</param>
    /// <param name="type">The type.</param>
    /// <param name="culture">The culture.</param>
    /// <param name="oldValue">The old value.</param>
    /// <param name="inputValue">The input value.</param>
    /// <param name="changedEntities">The changed entities.</param>
    /// <returns>System.Object.</returns>
    public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue,
        object inputValue, HashSet<IEntity> changedEntities = null)
    {
        // Clearing the type also clears the name.
        if (inputValue == null)
        {
            entity.SetAttributeValue("AT_NAME", c => null);
            return inputValue;
        }

        var contextService = ServiceLocator.Current.GetService<IContextService>();
        var method = contextService?.Current?.Method;
        // Non-string input, or no current method, leaves the name as it was and passes the value
        // through.
        if (inputValue is not string inputValueString || method is null)
        {
            return inputValue;
        }

        var entityType = method.FindEntityType(inputValueString);

        if (entityType is not null)
        {
            // The name is set per culture from the type's localized display name; an unknown type
            // leaves the name unchanged.
            entity.SetAttributeValue("AT_NAME",
                c => entityType.GetLocalizedDisplayName(entity.Storage, c));
        }

        return inputValue;
    }
}
