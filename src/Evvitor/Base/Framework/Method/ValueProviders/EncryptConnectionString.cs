using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders {

    /// <summary>
    /// Attribute value provider that stores connection strings with encrypted credentials.
    /// </summary>
    public class EncryptConnectionString : IAttributeValueProvider {

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute can be written.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to validate.</param>
        /// <param name="culture">The culture to validate.</param>
        /// <param name="type">The attribute type to validate.</param>
        /// <returns>Always <c>true</c>.</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return true;
        }

        /// <summary>
        /// Returns the stored connection string of the current entity.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to get the attribute value for.</param>
        /// <param name="culture">The culture to get the attribute value for.</param>
        /// <param name="type">The attribute type to get the value for.</param>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {
            // Values are read from and written to the origin item behind the proxy. Any other
            // entity reads as null.
            var item = entity as ItemProxy;
            if (item == null) {
                return null;
            }
            return StorageUtility.GetAttributeValue(item.OriginItem, type, culture);
        }

        /// <summary>
        /// Stores the specified connection string with encrypted user id and password.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to set the attribute value for.</param>
        /// <param name="culture">The culture to set the attribute value for.</param>
        /// <param name="type">The attribute type to set the value for.</param>
        /// <param name="value">The connection string to set.</param>
        IEnumerable<IStorable> IAttributeValueProvider.SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            var result = new List<IStorable>();
            var connectionString = value as string;
            // A value that is not a string, or that cannot be parsed, stores nothing and returns
            // an empty list.
            var parts = connectionString == null ? null : CommonUtility.ParseConnectionString(connectionString);

            if (parts == null) {
                return result;
            }

            // The keys are matched exactly as "user id" and "password". Other spellings are stored
            // unencrypted.
            if (parts.ContainsKey("user id")) {
                parts["user id"] = CryptoUtility.ToEncrypted(parts["user id"]);
            }

            if (parts.ContainsKey("password")) {
                parts["password"] = CryptoUtility.ToEncrypted(parts["password"]);
            }

            var item = entity as ItemProxy;
            // A non-proxy entity is not written, but parsing and encryption still run.
            result.AddRange(item == null
                ? Enumerable.Empty<IStorable>()
                : StorageUtility.SetAttributeValue(item.OriginItem, type, culture, CommonUtility.BuildConnectionString(parts)));
            return result;
        }

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute is empty or not.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="type">The attribute type.</param>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            IAttributeType attributeType;

            if (!MethodHelper.TryGetAttributeType(context.Method, type, out attributeType)) {
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

    }

}
