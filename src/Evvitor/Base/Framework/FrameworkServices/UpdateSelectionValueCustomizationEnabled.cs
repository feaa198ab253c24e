using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Configuration;
using System.Globalization;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
   /// <summary>
   /// Definition of a custom method which is called if a customization gets disabled
   /// </summary>
   internal class UpdateSelectionValueCustomizationEnabled : IAttributeChangingEventHandler
   {
      /// <summary>
      /// The settings argument is accepted but not used.
      /// </summary>
      readonly IContext _context;
      public UpdateSelectionValueCustomizationEnabled(IContext context, SettingsBase settings)
      {
         _context = context;
      }

      #region IAttributeChangingEventHandler Members

      /// <summary>
      /// Handler to decides whether the customization attribute gets changed to true or false.
      /// If the customization gets disabled we want to retain custom values so we ignore it
      /// </summary>
      /// <param name="entity">IEntity</param>
      /// <param name="type">String</param>
      /// <param name="culture">CultureInfo</param>
      /// <param name="oldValue">Value</param>
      /// <param name="inputValue">Value</param>
      /// <param name="changedEntities">Changed Entities</param>
      /// <returns>Value</returns>
      public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
      {
         // Only a change from true to false gets special handling; every other change is written
         // directly.
         if (oldValue is bool && (bool)oldValue && inputValue is bool)
         {
            var newValue = (bool)inputValue;
            // When a custom value type exists for this element's AT_ID, the attribute is not
            // written, so its custom values stay in place.
            if (!newValue && _context.Method.ValueTypes.ContainsKey($"AVTX_CUSTOM_{entity.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture)}"))
            {
               return inputValue;
            }
         }
         // The value is written here and also returned as the result of the handler.
         entity.SetAttributeValue("ATX_CUSTOMIZATION_ENABLED", inputValue);
         return inputValue;
      }
      #endregion
   }
}
