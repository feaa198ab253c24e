/*
 * Represents a configuration type by its API name as Key and its display name, localized through
 * the context's storage. The constructor is private, so instances come only from FromType.
 */
using System.ComponentModel.DataAnnotations;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi
{
    public class BasicTypeRef
    {
        private BasicTypeRef(IContext context, string apiName, IType type)
        {
            Key = apiName;
            Name = type.GetLocalizedDisplayName(context.Storage);
        }

        [Key]
        public string Key { get; set; }
        
        public string Name { get; set; }

        /// <summary>
        /// Returns null when the context or type is missing, or when no API name is found; callers
        /// must accept null.
        /// </summary>
        public static BasicTypeRef? FromType(IContext? context, IType? type)
        {
            if (context == null || type == null)
            {
                return null;
            }
            if (!FrameworkServicesLocalizationUtility.TryGetApiName(type, context.Storage, out var apiName))
            {
                return null;
            }
            return new BasicTypeRef(context, apiName, type);
        }
    }
}
