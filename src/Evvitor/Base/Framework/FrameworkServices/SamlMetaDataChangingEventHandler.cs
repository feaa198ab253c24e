/*
 * Acts as a changing handler that drops the cached SAML metadata of an item whenever the watched
 * attribute changes, so later lookups do not find the old entry. It never alters the value being
 * written.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evvitor.Base.Framework.Storage;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
#pragma warning disable CS1591
namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// <see cref="IAttributeChangingEventHandler"/> to clear the cached SAML metadata when the attribute changes
    /// </summary>
    public class SamlMetaDataChangingEventHandler : IAttributeChangingEventHandler
    {
        /// <inheritdoc />
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            // Only IItem entities have a metadata cache key; a non-proxy entity skips the removal
            // through the null-conditional, and TryRemove tolerates a missing cache entry.
            if (entity is IItem item)
            {
                (entity as EntityProxy)?.Storage.Context.Cache.TryRemove(SamlState.GetMetadataCacheKey(item), out var _);
            }
            // The input is passed through unchanged, so the attribute change itself proceeds as
            // requested.
            return inputValue;
        }
    }
}
