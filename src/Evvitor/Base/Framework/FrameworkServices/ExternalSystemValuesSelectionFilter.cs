using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

#if FULL_ASSEMBLY
namespace Evvitor.Base.Framework.FrameworkServices
#else
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
#endif
{
    /// <inheritdoc />
    public class ExternalSystemValuesSelectionFilter : IAttributeSelectionFilter
    {
        private readonly string _endpointBasicAuthPassword;
        private readonly string _endpointBasicAuthUserName;
        private readonly string _endpointHeaders;
        private readonly HttpVerbs _endpointMethod;
        private readonly string _endpointUrl;

        /// <inheritdoc />
        public ExternalSystemValuesSelectionFilter(SettingsBase settings)
        {
            if (!settings.TryGetValue("EndpointUrl", out var value))
            {
                throw new InvalidOperationException("The setting EndpointUrl was not provided");
            }

            _endpointUrl = value.Value;

            _endpointMethod = settings.TryGetValue("EndpointMethod", out value) ? value.ValueToEnum<HttpVerbs>() : HttpVerbs.Post;
            _endpointHeaders = settings.TryGetValue("EndpointHeaders", out value) ? value.Value : null;
            _endpointBasicAuthUserName = settings.TryGetValue("EndpointBasicAuthUserName", out value) ? value.Value : null;
            _endpointBasicAuthPassword = settings.TryGetValue("EndpointBasicAuthPassword", out value) ? value.Value : null;
        }

        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc />
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return GetValues(entity, type).ToDictionary(v => v.Key).AsReadOnly();
        }

        /// <inheritdoc />
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetValues(entity, type);
        }

        private IEnumerable<ISelectableValue> GetValues(IEntity entity, string type)
        {
            if (!(entity is Storage.ApplicationLayer.EntityProxy proxy))
            {
                return Enumerable.Empty<ISelectableValue>()
                                 .AddExistingValueAsFallbackIfEmpty(entity, type);
            }
            
            var context = proxy.Context;

            var token = ContextToken.CreateDeterminedContextTokenWithExtendedFilters(context, entity, out var rootProxy, Role.Editor, context.Storage.GetSystemUser(), "Detail");

            var body = ProxyBaseSerializationUtility.JsonFromProxies(
                token,
                rootProxy.YieldThis(),
                null,
                null,
                true,
                true,
                false,
                false,
                false,
                false,
                true,
                true,
                true,
                true);

            var url = entity.Format(_endpointUrl, context);
            var headers = entity.Format(_endpointHeaders, context).ParseConnectionString().ToDictionary(x => x.Key, x => x.Value);
            var userName = entity.Format(_endpointBasicAuthUserName, context);
            var password = entity.Format(_endpointBasicAuthPassword, context);

            if (!rootProxy.Context.CreateEventHttpRequest<IEnumerable<Value>>(url, "selectionListValuesRequest", out var response, body, _endpointMethod.ToString().ToUpperInvariant(), headers, userName, password))
            {
                return Enumerable.Empty<ISelectableValue>()
                                 .AddExistingValueAsFallbackIfEmpty(entity, type);
            }

            return response.AsLocalizedSelectable(
                v => v.Key,
                (v, c) =>
                {
                    if (!v.DisplayNames.TryGetValue(c.LCID, out var displayName))
                    {
                        if ((displayName = v.DisplayNames.FirstOrDefault().Value) == null)
                        {
                            return v.Key;
                        }
                    }

                    return displayName;
                })
                           .AddExistingValueAsFallbackIfEmpty(entity, type);
        }

        public class Value
        {
            public Dictionary<int, string> DisplayNames { get; } = new Dictionary<int, string>();
            public string Key { get; set; }
        }
    }
}
