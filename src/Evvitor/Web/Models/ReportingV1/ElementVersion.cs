/*
 * Represents a single version entity with its ids, attributes, related items and content, plus
 * facet, type, stereotype and state; the caller supplies whether it belongs to the master variant.
 */
using System;

using Newtonsoft.Json;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Models.ReportingV1
{
    public class ElementVersion : Data
    {
        internal
        ElementVersion(Base.Framework.IEntity versionEntity, ContextToken token, Options options, bool? isMasterVariant)
            : base(options)
        {
            if (versionEntity == null)
            {
                throw new ArgumentNullException(nameof(versionEntity));
            }

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            IsMasterVariant = isMasterVariant;

            var rcb = token.Context.Behaviours.ReleaseBehaviour; // shortcut, may be null

            // With no release behaviour, Id, VariantId and VariantDefinitionId stay null while
            // VersionId is still the entity's key.
            Id = rcb?.GetElementContainer(versionEntity).OriginKey;
            VariantId = rcb?.GetVersionContainer(versionEntity)?.OriginKey;

            // VariantDefinitionId

            VariantMetaData variantMetaData = rcb?.GetVariant(versionEntity);
            VariantDefinitionId = variantMetaData?.Id;

            VersionId = versionEntity.OriginKey;

            AddAttributes(versionEntity, token, options);
            AddRelated(versionEntity, token);
            AddContent(versionEntity, token);

            ProxyBase proxy = DetermineAndSetFacetTypeStereotypeState(versionEntity, token, rcb?.GetReleaseCycleElementType(versionEntity));
        }

        /// <summary>
        /// True for master-variant versions under an Element that supports variants, false under an
        /// ElementVariant, and null when variants are unsupported; a null value is left out of the
        /// JSON.
        /// </summary>
        [JsonProperty(Order = 11, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsMasterVariant { get; set; }
    }
}
