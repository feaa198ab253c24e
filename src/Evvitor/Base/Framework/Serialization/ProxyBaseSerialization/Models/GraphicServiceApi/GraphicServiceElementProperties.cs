/*
 * Collects an element's API type name, display name, kind, stereotype and version id from a proxy
 * for the graphic service. ReadFromProxy does the filling and returns whether a type name could be
 * found; it leaves BpmnMarker and BpmnType unchanged.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceElementProperties
    {
        public string BpmnMarker { get; set; }
        public string BpmnType { get; set; }

        public enum ElementKind
        {
            Object,
            Connection
        }

        public ElementKind? Kind { get; set; }
        public string StereoType { get; set; }
        public string Type { get; set; }
        public string TypeDisplayName { get; set; }

        [JsonIgnore]
        public string VersionId { get; set; }

        /// <summary>
        /// CXN maps to Connection, and OBJ or any other item kind maps to Object; a primary entity
        /// that is not an IItem gives null.
        /// </summary>
        private static ElementKind? GetKind(ProxyBase proxy)
        {
            var item = proxy.PrimaryEntity as IItem;
            if (item == null)
            {
                return null;
            }
            switch (item.Kind)
            {
                case ItemKind.OBJ:
                    return ElementKind.Object;
                case ItemKind.CXN:
                    return ElementKind.Connection;
                default:
                    return ElementKind.Object;
            }
        }

        public bool ReadFromProxy(ProxyBase proxy, Role role, IUser user, CultureInfo culture, string createTypeNameFallbackWithPrefix = null)
        {
            if (proxy == null)
            {
                return false;
            }

            if (user == null)
            {
                return false;
            }

            // The cast lets ?? pick the element type or, failing that, the primary entity type as
            // one ILocalizedDisplayName.
            if (!(proxy.ElementType ?? (ILocalizedDisplayName)proxy.PrimaryEntityType)
                .TryGetApiName(proxy.Storage, out var apiType))
            {
                // Without an API name, a given prefix is joined to the entity type name, so "Ext_"
                // and "Order" give "Ext_Order"; with no prefix the method returns false before it
                // sets any property.
                if (createTypeNameFallbackWithPrefix != null)
                {
                    apiType = createTypeNameFallbackWithPrefix + proxy.PrimaryEntityType.Name;
                }
                else
                {
                    return false;
                }
            }

            Type = apiType;
            // Null when the proxy has no element type, even if Type came from the primary entity
            // type.
            TypeDisplayName = proxy.ElementType?.GetLocalizedDisplayName(proxy.Storage, culture, CultureVariant.Standard, null);
            VersionId = ModelUtility.GetVersionId(proxy, role, user);
            Kind = GetKind(proxy);
            StereoType = proxy.GetStereoType()
                .TryGet(s => s.PrimaryEntity.GetAttributeValue<string>("AT_ID", s.OriginKey, CultureInfo.InvariantCulture));

            return true;
        }
    }
}
