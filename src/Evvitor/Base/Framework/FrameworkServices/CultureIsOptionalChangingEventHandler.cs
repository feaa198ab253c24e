/*
 * Rejects changes to a culture's optional flag while that culture is marked as the default, so the
 * default culture keeps its current value.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using IEntity = Evvitor.Base.Framework.IEntity;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class CultureIsOptionalChangingEventHandler : IAttributeChangingEventHandler
  {
    #region Public methods and operators

    /// <inheritdoc />
    public object OnValueChange(
      IEntity entity,
      string type,
      CultureInfo culture,
      object oldValue,
      object inputValue,
      HashSet<IEntity> changedEntities = null)
    {
      if (!(inputValue is bool isOptional))
        return oldValue;
      bool value = entity.GetAttributeValue<bool>("ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture);
      // Example: with ATX_CULTURE_IS_DEFAULT true, setting the flag returns the old value; with it
      // false, the input is accepted.
      return value ? oldValue : inputValue;
    }

    #endregion
  }
}
