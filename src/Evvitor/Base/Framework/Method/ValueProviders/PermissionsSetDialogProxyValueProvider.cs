using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// A value provider of attributes accessed when editing a permission set.
    /// </summary>
    public class PermissionsSetDialogProxyValueProvider : DialogProxyValueProvider
    {
        /// <summary>
        /// Gets a value from a proxy when edeting it or a value of with the same attribute with no culture specified from the origin item.
        /// </summary>
        /// <param name="context">The context in which the operation takes place.</param>
        /// <param name="entity">The proxy to edit.</param>
        /// <param name="culture">The culture in which to get data for a multi-language attribute.</param>
        /// <param name="type">The type to get, i.e. the attribute type.</param>
        /// <returns>The value of the <c>type</c> attribute from the target or the proxy target.</returns>
        public override object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // An attribute the base entity cannot hold is read from the origin item directly. A
            // missing value reads as false.
            CheckProxy(entity, out var item, out var baseEntity);         

            if (!baseEntity.IsAttributePossible(type))
                return item.OriginItem.GetAttributeValue(type, culture) ?? false;

            return base.GetValue(context, entity, culture, type);
        }

        /// <summary>
        /// The method to store values in a proxy.
        /// </summary>
        /// <param name="context">The context in which the operation takes place.</param>
        /// <param name="entity">The proxy to edit.</param>
        /// <param name="culture">The culture in which to get data for a multi-language attribute.</param>
        /// <param name="type">The type to set, i.e. the attribute type.</param>
        /// <param name="value">The value to write.</param>
        public override IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            // The returned storables do not include changes made by PermissionHelper, so whatever
            // it changes must be stored some other way.
            CheckProxy(entity, out var item, out var _);       

            List<IStorable> result = new List<IStorable>();

            // The is-set flag is written before the value, matching the base dialog proxy
            // behaviour.
            result.AddRange(item.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute(this, type, culture), true));

            PermissionHelper.SetPermissionSetAttributes(context, item.OriginItem, value, type, this);

            result.AddRange(item.OriginItem.SetAttributeValue(type, culture, value));

            return result;
        }
    }
}
