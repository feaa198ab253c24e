/*
 * Checks whether an element may receive a generated identifier, and fetches one from a configured
 * HTTP service into a configured attribute. CanGenerateId and CanGenerateIdOnInsert both use the
 * private CanGenerateId. It looks up the element type's unique-id configuration and checks the
 * Editor role, the refresh rule and the format. TryGenerateId reads that configuration again but
 * does not repeat the role, refresh or format checks. It expands the format, finds the service URL
 * and auth on the configuration's parent through the "UniqueID" facet, and asks UniqueIdClient for
 * the value. UniqueIdClient either sends a GET request and reads a JSON UniqueIdResult, or, for
 * the test URL, builds the result locally.
 */
#pragma warning disable SA1649 // File name must match first type name

namespace Evvitor.Base.Framework.Services
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// UniqueIdService access.
    /// </summary>
    /// <example>
    /// Example Json Response:
    /// { "format": "test-{0}", "requestId": "08469ff3-6ed1-4415-b761-3a593e598d76", "uniqueId": "test-1" }.
    /// </example>
    public class UniqueIdService : IUniqueIdService
    {
        /// <inheritdoc/>
        public bool CanGenerateId(ProxyBase proxy, ContextToken token)
        {
            // The public overload needs only the boolean, so the configuration item is discarded.
            IItem config;
            return this.CanGenerateId(proxy, token, out config);
        }

        /// <inheritdoc/>
        public bool CanGenerateIdOnInsert(ProxyBase proxy, ContextToken token)
        {
            IItem config;

            // Because of the short-circuit, ATX_UNIQUEID_GET_ON_CREATE is read only after the
            // private check has passed and assigned config.
            return this.CanGenerateId(proxy, token, out config) && config.GetAttributeValue<bool>("ATX_UNIQUEID_GET_ON_CREATE", CultureInfo.InvariantCulture);
        }

        /// <inheritdoc/>
        public bool TryGenerateId(ProxyBase proxy, ContextToken token)
        {
            // The method writes an attribute, so it refuses null inputs and any proxy opened in a
            // read-only context.
            if (proxy == null || token == null || proxy.ReadOnlyContext != Evvitor.Base.Framework.Configuration.ReadOnlyContext.None)
            {
                return false;
            }

            ProxyBase configurationProxy;
            if (!token.Context.Configuration.TryGetUniqueIdConfiguration(proxy.ElementType, out configurationProxy))
            {
                return false;
            }

            // The "UniqueID" facet is needed only to navigate from the configuration item to the
            // parent element that holds the service settings.
            if (!token.Context.Facets.TryGetValue("UniqueID", out var configFacet))
            {
                return false;
            }

            var configFacetDataSource = configFacet.DefaultFacetView.DataSource;
            // The token keeps the original filters and cancellation token but uses the Editor role
            // and a privileged form of the user for the parent lookup.
            var configFacetContextToken = new ContextToken(token.Context, Role.Editor, token.User.AsPrivileged(), configFacet, configFacet.DefaultFacetView, token.Filters, token.CancellationToken);

            var format = configurationProxy.PrimaryEntity.GetAttributeValue<string>("ATX_UNIQUEID_FORMAT", null);
            // The configured format is expanded against the element first; the service receives
            // the result, which the test path treats as a composite format such as "test-{0}".
            format = Evvitor.FormatUtility.Format(proxy, token, format);

            var attributeType = configurationProxy.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_ATTRIBUTE_TYPE", null);

            var element = configFacetDataSource.GetParentProxy(
                configFacetContextToken,
                configurationProxy);

            // The URL and auth are read from the parent element, not from the configuration item.
            var uidUrl = element.PrimaryEntity.GetAttributeValue<string>("ATX_UNIQUEID_SERVICEURL", null);
            var auth = element.PrimaryEntity.GetAttributeValue<string>("ATX_UNIQUEID_AUTH", null);

            var client = new UniqueIdClient(uidUrl, auth);
            // The proxy Id must parse as a Guid, or the Guid constructor throws; request and parse
            // exceptions also propagate instead of returning false.
            var result = client.GetId(format, new Guid(proxy.Id));

            // The value goes into the attribute named by ATX_VALID_FOR_ATTRIBUTE_TYPE, the same
            // attribute that CanGenerateId checks before allowing a refresh.
            proxy.PrimaryEntity.SetAttributeValue(attributeType, c => result.UniqueId);

            return true;
        }

        private bool CanGenerateId(ProxyBase proxy, ContextToken token, out IItem config)
        {
            // Assigned first so that every early return leaves the out parameter set.
            config = null;
            if (proxy == null || token == null)
            {
                return false;
            }

            if (!proxy.ElementType.IsValidByRoles(Role.Editor))
            {
                return false;
            }

            if (!token.Context.Configuration.TryGetUniqueIdConfiguration(proxy.ElementType, out var configurationProxy))
            {
                return false;
            }

            config = configurationProxy.GetMappedItem();

            var allowRefresh = config.GetAttributeValue<bool>("ATX_UNIQUEID_ALLOW_REFRESH", CultureInfo.InvariantCulture);

            var validForAttributeType = config.GetAttributeValue<string>("ATX_VALID_FOR_ATTRIBUTE_TYPE", null);
            // Example: with refresh off and the target attribute already holding "test-1", no new
            // identifier may be generated; with refresh on, the existing value is ignored.
            if (!allowRefresh && proxy.GetAttributeValue(validForAttributeType) != null)
            {
                return false;
            }

            var format = config.GetAttributeValue<string>("ATX_UNIQUEID_FORMAT", null);
            // An empty or whitespace format means no identifier can be built, so generation is
            // refused.
            if (string.IsNullOrWhiteSpace(format))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unique Id Client.
        /// </summary>
        private sealed class UniqueIdClient
        {
            private const string TEST_URL = "https://null";
            private readonly bool _isTest;
            private readonly string _serviceUri;
            private readonly string _token;

            /// <summary>
            /// Initializes a new instance of the <see cref="UniqueIdClient"/> class.
            /// </summary>
            /// <param name="serviceUri">Service Url.</param>
            /// <param name="token">Access Token.</param>
            public UniqueIdClient(string serviceUri, string token)
            {
                this._serviceUri = serviceUri.TrimEnd('/');
                this._token = token;

                // The comparison uses the untrimmed URL, so the same value with a trailing slash
                // does not switch to test mode.
                this._isTest = TEST_URL.Equals(serviceUri, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Generate Unique ID.
            /// </summary>
            /// <param name="format">Format.</param>
            /// <param name="requestId">Request ID.</param>
            /// <returns>Unique ID.</returns>
            public UniqueIdResult GetId(string format, Guid requestId)
            {
                if (this._isTest)
                {
                    return this.Test(format, requestId);
                }

                // Only the format is escaped, since it can contain braces or slashes; the token
                // and the Guid (default hyphenated form) are inserted as they are.
                var request = WebRequest.CreateHttp($"{this._serviceUri}/id/{this._token}/{Uri.EscapeDataString(format)}/{requestId}");

                request.Method = "GET";
                request.Accept = "application/json";

                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        // Fields are matched by the DataMember names format, requestId and
                        // uniqueId.
                        var jsonSer = new DataContractJsonSerializer(typeof(UniqueIdResult));
                        return (UniqueIdResult)jsonSer.ReadObject(stream);
                    }
                }
            }

            /// <summary>
            /// Test Generate Unique ID.
            /// </summary>
            /// <param name="format">Format.</param>
            /// <param name="requestId">Request ID.</param>
            /// <returns>Unique ID.</returns>
            public UniqueIdResult Test(string format, Guid requestId)
            {
                // Fills placeholder {0} with 1, for example "test-{0}" gives "test-1"; a format
                // without placeholders is returned unchanged, and malformed braces throw
                // FormatException.
                return new UniqueIdResult
                {
                    Format = format,
                    RequestId = requestId,
                    UniqueId = string.Format(format, 1),
                };
            }

            /// <summary>
            /// Unique Id Service Result.
            /// </summary>
            [DataContract]
            public class UniqueIdResult
            {
                /// <summary>
                /// Gets or sets Format.
                /// </summary>
                [DataMember(Name = "format")]
                public string Format { get; set; }

                /// <summary>
                /// Gets or sets Request ID.
                /// </summary>
                [DataMember(Name = "requestId")]
                public Guid RequestId { get; set; }

                /// <summary>
                /// Gets or sets Unique ID.
                /// </summary>
                [DataMember(Name = "uniqueId")]
                public string UniqueId { get; set; }
            }
        }
    }
}
