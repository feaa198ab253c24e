/*
 * Serves dialog-proxy items through a legacy elements data source and trims the values it reads.
 * GetValues gets attribute values from the base class and passes them through FilterValues.
 * FilterValues loads the base entity named by the dialog entity's version-key or context-key
 * attribute. It then drops AT_/ATX_ attributes that exist only on the dialog entity type and are
 * computed by DialogProxyValueProvider. IsReadOnly first ensures the proxy is a dialog proxy, then
 * asks the base about the underlying entity instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Defines a data source that implements special handling for <see cref="ItemKind.DialogProxy" /> items.
    /// </summary>
    public class DialogProxyDataSource : LegacyElementsDataSource
    {
        /// <summary>
        /// The reserved name of the internal information object.
        /// </summary>
        private const string INFO_OBJECT_NAME = "__Info";

        /// <summary>
        /// Compared with the Implementation of each attribute's value-provider definition to find
        /// computed attributes, and also quoted in the CheckProxy error message.
        /// </summary>
        private const string VALUE_PROVIDER_NAME = "DialogProxyValueProvider";

        public DialogProxyDataSource(SettingsBase settings) : base(settings)
        {
            AllowAllPropertiesOnEmptyPrimaryTypeFilters = true;
        }

        /// <summary>
        /// Filters specified attribute values computed by <see cref="DialogProxyValueProvider" /> if not needed.
        /// </summary>
        /// <param name="values">The attribute values.</param>
        /// <param name="proxy">The proxy of the data source's owner container.</param>
        /// <param name="token">The current invocation token.</param>
        /// <returns>The filtered attribute values.</returns>
        public virtual IDictionary<string, object> FilterValues(IDictionary<string, object> values,
            ProxyBase proxy,
            ContextToken token)
        {
            // The copy lets keys be removed while values.Keys is still being enumerated by the
            // lazy filter below. It is returned only when values is null or filtering runs to the
            // end; every other early exit returns the original values instance unchanged.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            if (values == null)
            {
                return dict;
            }

            foreach (KeyValuePair<string, object> pair in values)
            {
                dict[pair.Key] = pair.Value;
            }

            if (proxy == null)
            {
                return values;
            }

            if (token == null)
            {
                return values;
            }

            string baseEntityVersionKey = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity,
                "application/x-attribute.base-version-key",
                System.Globalization.CultureInfo.InvariantCulture);
            string contextKey = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity,
                "application/x-attribute.base-context-key",
                System.Globalization.CultureInfo.InvariantCulture);
            // Without either key there is no base entity to compare against, so nothing is
            // filtered.
            if (string.IsNullOrWhiteSpace(baseEntityVersionKey) && string.IsNullOrWhiteSpace(contextKey))
            {
                return values;
            }

            // baseEntityVersionKey is used whenever it is non-null, even if blank; contextKey is
            // used only when the version key is null.
            IEntity baseEntity =
                StorageUtility.LoadByOriginKey<IEntity>(proxy.Context.Storage, baseEntityVersionKey ?? contextKey);
            if (baseEntity == null)
            {
                return values;
            }

            var baseEntityType = proxy.Method.FindEntityType(baseEntity);
            var baseEntityAttributesTypes = baseEntityType?.AttributeTypes;
            if (baseEntityAttributesTypes == null)
            {
                return values;
            }

            var dialogEntitAttributesTypes = proxy.PrimaryEntityType?.AttributeTypes;
            if (dialogEntitAttributesTypes == null)
            {
                return values;
            }

            // A key is removed only when all of these hold: it is not __Info, it starts with AT_
            // or ATX_ (any case), the base entity type lacks it, the dialog entity type has it,
            // and its value provider is DialogProxyValueProvider. For example, AT_Score present
            // only on the dialog type with that provider is removed, while at_Name also present on
            // the base type is kept.
            IEnumerable<string> removeAttributeKeys = values.Keys.Where(key =>
            {
                if (key != INFO_OBJECT_NAME)
                {
                    if (key.StartsWith("AT_", StringComparison.InvariantCultureIgnoreCase) ||
                        key.StartsWith("ATX_", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!baseEntityAttributesTypes.TryGetValue(key, out var _) &&
                            dialogEntitAttributesTypes.TryGetValue(key, out var attributeType))
                        {
                            // If the attribute type reference or its provider definition is
                            // missing, the chain yields null, which is unequal to the name, so the
                            // key is kept.
                            return proxy.Method.GetAttributeTypeRef(proxy.PrimaryEntityType.Key, attributeType.Key)
                                    ?.ValueProviderDefinition?.Implementation ==
                                   VALUE_PROVIDER_NAME;
                        }
                    }
                }

                return false;
            });

            // The Where query is evaluated here, reading values.Keys while removing only from
            // dict, so the enumerated collection never changes.
            foreach (string attributeKey in removeAttributeKeys)
            {
                dict.TryRemove(attributeKey);
            }

            return dict;
        }

        public override IDictionary<string, object> GetValues(ContextToken token,
            ProxyBase proxy,
            string groupKey = null,
            bool extendedInfo = false)
        {
            // Every value goes through FilterValues, so an override of FilterValues changes what
            // GetValues returns.
            IDictionary<string, object> values = base.GetValues(token, proxy, groupKey, extendedInfo);
            values = FilterValues(values, proxy, token);
            return values;
        }

        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            // Throws InvalidOperationException for non-dialog proxies. Read-only state is decided
            // for a proxy built from the dialog's base entity, not for the dialog proxy itself.
            CheckProxy(proxy, out _, out EntityProxy entityProxy);
            return base.IsReadOnly(token, ProxyBase.Get(token.Context, entityProxy));
        }

        /// <summary>
        /// Ensures that the given proxy is a dialog proxy.
        /// </summary>
        /// <param name="proxy">
        /// The proxy.
        /// </param>
        private void CheckProxy(ProxyBase proxy, out ItemProxy item, out EntityProxy baseEntity)
        {
            if (!ProxyBase.IsDialogProxy(proxy, out item, out baseEntity))
            {
                throw new InvalidOperationException($"{VALUE_PROVIDER_NAME} can only be used this items of kind {ItemKind.DialogProxy}.");
            }
        }
    }
}
