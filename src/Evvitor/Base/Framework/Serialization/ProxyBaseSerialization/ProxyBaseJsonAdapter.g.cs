namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using System;
    using FrameworkServices.Configuration.Rules;
    using Newtonsoft.Json;
    using BusinessObjects;

    public class ProxyBaseJsonAdapter<TProperties> : ProxyBaseJsonAdapter
    {
        private readonly Func<ProxyBaseJsonAdapter, TProperties> _resolveProperties;

        public ProxyBaseJsonAdapter(ContextToken token, ProxyBase proxy, Settings settings, Func<ProxyBaseJsonAdapter, TProperties> resolveProperties)
            : base(token, proxy, settings)
        {
            _resolveProperties = resolveProperties ?? throw new ArgumentNullException(nameof(resolveProperties));
        }

        [JsonProperty]
        public TProperties Properties => _resolveProperties.Invoke(this);
    }
}
