/*
 * Exposes a read-only attribute value taken from the shared context cache, and only when the
 * current HTTP request names the entity as its selection. GetValue, and through it IsEmpty, run
 * IsValid. IsValid reads the selection and context keys from the request, loads the context item
 * and the current user, and looks up the cached data by a composite key. Writing is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.Method.ValueProviders {
    public class FoundInAssociatedDataValueProvider : IAttributeValueProvider {
        /// <summary>
        /// Reads a request parameter from the query string first and falls back to the form;
        /// returns null when there is no current HTTP request.
        /// </summary>
        private static string GetRequestValue(string key) {
            var request = HttpContext.Current?.Request;
            return request == null ? null : request.QueryString?.Get(key) ?? request.Form?.Get(key);
        }

        private static bool IsValid(IContext context, IEntity entity, out object data) {
            data = null;
            var selectionKey = GetRequestValue("selection[selectionKey]");
            // A missing selection key compares unequal, so the entity must be the one named in the
            // request.
            if (!entity.OriginKey.Equals(selectionKey, StringComparison.OrdinalIgnoreCase))
                return false;

            var contextKey = GetRequestValue("selection[contextKey]");
            if (String.IsNullOrWhiteSpace(contextKey))
                return false;

            var contextItem = StorageUtility.LoadByOriginKey<IItem>(context.Storage, contextKey);
            if (contextItem == null)
                return false;

            var userService = ServiceLocator.Current.GetService<IUserService>();
            var currentUser = userService?.CurrentUserEntity;

            if (currentUser == null)
                return false;

            var searchExpression = contextItem?.GetAttributeValue<string>("ATX_SEARCH_EXPRESSION");

            // The cache key joins the user origin key, the context item's search expression and
            // the selection key: user U1, expression abc and selection E7 give U1:abc:E7, and a
            // null expression leaves an empty segment, as in U1::E7.
            string cacheKey = $"{currentUser.OriginKey}:{searchExpression}";
            if (!context.Cache.TryGetValue($"{cacheKey}:{selectionKey}", out data))
                return false;

            return true;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {
            return IsValid(context, entity, out var data) ? data : null;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            IAttributeType attributeType;
            return MethodHelper.TryGetAttributeType(context.Method, type, out attributeType)
                ? AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type))
                : GetValue(context, entity, culture, type) == null;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            throw new NotSupportedException();
        }
    }
}
