/*
 * Holds the identity and classification fields shared by references, elements, variants and
 * versions, serialized in a fixed order, with optional fields omitted when null. Subclasses set
 * the id fields themselves and then call DetermineAndSetFacetTypeStereotypeState, which resolves
 * the entity's proxy and fills Facet, Type, Stereotype, State and PermaLink. Element and
 * ElementRef both use the master-container helper to derive VariantId.
 */
using System;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Models.ReportingV1
{
    public abstract class Identifiable
    {
        [JsonProperty(Order = 3, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CreationId { get; set; }

        [JsonProperty(Order = 7)]
        public string Facet { get; set; }

        [JsonProperty(Order = 1)]
        public string Id { get; set; }

        [JsonProperty(Order = 6, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? Ordering { get; internal set; }

        [JsonProperty(Order = 12, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PermaLink { get; set; }

        [JsonProperty(Order = 10)]
        public string State { get; set; }

        [JsonProperty(Order = 9)]
        public string Stereotype { get; set; }

        [JsonProperty(Order = 8)]
        public string Type { get; set; }

        [JsonProperty(Order = 5, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string VariantDefinitionId { get; set; }

        [JsonProperty(Order = 4, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string VariantId { get; set; }

        [JsonProperty(Order = 2)]
        public string VersionId { get; set; }

        /// <summary>
        /// rcb must be non-null, and callers reach this only after a release-cycle type was found.
        /// SingleOrDefault returns null when no master container exists, which is logged as a
        /// warning, and throws if more than one container is master.
        /// </summary>
        protected static IItem GetMasterVersionContainerOrLogDataInconsistency(Base.Framework.IEntity entity, ReleaseCycleBehaviourBase rcb)
        {
            IItem mvc = rcb.GetVersionContainers(entity)
                .SingleOrDefault(vc => rcb.IsOfMasterVariant(vc));

            if (mvc == null)
            {
                LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "Data Inconsistency: {Type} with OriginKey '{OriginKey}' is expected to have a master variant version container but did not have one", entity.Type, entity.OriginKey);
            }

            return mvc;
        }

        /// <summary>
        /// Returns null at the first missing link (no version type, no rule set, no element type
        /// for it, or no facet type); otherwise it returns the facet type's API name from storage.
        /// </summary>
        private static string GetFacetApiName(ReleaseCycleElementType type, IContext context)
        {
            var versionType = type?.VersionType;
            if (string.IsNullOrWhiteSpace(versionType))
            {
                return null;
            }

            var ruleSet = context?.RuleSet;
            if (ruleSet == null)
            {
                return null;
            }

            if (ruleSet.TryGetElementType(versionType, out ElementType elementType))
            {
                if (elementType == null)
                {
                    return null;
                }

                var facetType = elementType.FacetType;
                if (facetType == null)
                {
                    return null;
                }

                return facetType.GetApiName(context.Storage);
            }

            return null;
        }

        public
        ProxyBase DetermineAndSetFacetTypeStereotypeState(Base.Framework.IEntity entity, ContextToken token, ReleaseCycleElementType type)
        {
            // Type, Stereotype and State are cleared first so that a failed lookup below leaves
            // them null; Facet and PermaLink are not cleared.
            Type = null;
            Stereotype = null;
            State = null;

            if (entity == null || token == null)
            {
                return null;
            }

            // Without a proxy nothing else can be set, and the caller gets null.
            ProxyBase proxy = ProxyBase.Get(token.Context, entity, null);

            if (proxy == null)
            {
                return null;
            }

            string permaLink;
            // The permalink is tried with default arguments first, then with false as the extra
            // argument; if both fail, PermaLink keeps its previous value.
            if (PermaLinkUtility.TryGetPermaLinkUrlString(proxy, out permaLink))
            {
                PermaLink = permaLink;
            }
            else if (PermaLinkUtility.TryGetPermaLinkUrlString(proxy, out permaLink, false))
            {
                PermaLink = permaLink;
            }

            // The facet from the rule set's version element type wins; the proxy's own facet type
            // is the fallback and can leave Facet null.
            string facetApiName = GetFacetApiName(type, token.Context);
            if (facetApiName == null)
            {
                facetApiName = proxy.FacetType?.ApiName;
            }

            Facet = facetApiName;
            // Uses the proxy's element type when present, else its primary entity type.
            Type = ((ILocalizedDisplayName)proxy.ElementType ?? proxy.PrimaryEntityType).GetApiName(token.Context.Storage);

            ProxyBase stereotypeProxy = proxy.GetStereoType();
            if (stereotypeProxy != null)
            {
                // Stereotype is the AT_ID attribute of the stereotype proxy's primary entity.
                Stereotype = StorageUtility.GetAttributeValue<string>(stereotypeProxy.PrimaryEntity, "AT_ID", stereotypeProxy.OriginKey, CultureInfo.InvariantCulture);
            }

            var stateValueType = token.Context.Behaviours.ReleaseBehaviour?.GetCurrentState(entity);
            if (!string.IsNullOrWhiteSpace(stateValueType))
            {
                // The current release state is prefixed with ValueType. before its API name is
                // looked up; for example, Released becomes ValueType.Released.
                State = ("ValueType." + stateValueType).AsLocalizable().GetApiName(token.Context.Storage);
            }

            return proxy;
        }
    }
}
