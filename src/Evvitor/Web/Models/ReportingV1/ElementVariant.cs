/*
 * Represents one non-master variant of an element, built from its version container. With version
 * support it collects the versions that belong to this variant. Without it, the container itself
 * carries the attributes, related items and content and serves as the version. Facet, type,
 * stereotype and state are then set from the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Models.ReportingV1
{
    public class ElementVariant : Data
    {
        private bool _supportsVersions;

        internal
        ElementVariant(Base.Framework.IItem versionContainer, ContextToken token, Options options)
            : base(options)
        {
            if (versionContainer == null)
            {
                throw new ArgumentNullException(nameof(versionContainer));
            }

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var rcb = token.Context.Behaviours.ReleaseBehaviour; // shortcut, may be null
            var elementType = rcb?.GetReleaseCycleElementType(versionContainer); // elementType could be null

            // Id is the element container's key, or null when there is no release behaviour.
            Id = rcb?.GetElementContainer(versionContainer).OriginKey;
            VariantId = versionContainer.OriginKey;

            // VariantDefinitionId

            VariantMetaData variantMetaData = rcb?.GetVariant(versionContainer);
            VariantDefinitionId = variantMetaData?.Id;

            // VersionId

            if (elementType?.SupportsVersions == true)
            {
                VersionId = null;
                SupportsVersions = true;
                // SupportsVersions must be true first so that Versions exists. Only versions
                // matching this variant's metadata that pass IsVersionOfInterest are kept, and
                // each is marked false because IsMasterVariant is fixed.
                Versions.AddRange(
                    rcb.GetVersionEntities(versionContainer, token.Role, token.User)
                        .Where(ve => rcb.IsOfVariant(ve, variantMetaData) && IsVersionOfInterest(ve))
                        .Select(ve => new ElementVersion(ve, token, options, IsMasterVariant)));
            }
            else
            {
                // Without version support the container stands in as the single version, so
                // VersionId repeats VariantId.
                VersionId = versionContainer.OriginKey;
                SupportsVersions = false;
                AddAttributes(versionContainer, token, options);
                AddRelated(versionContainer, token);
                AddContent(versionContainer, token);
            }

            ProxyBase proxy = DetermineAndSetFacetTypeStereotypeState(versionContainer, token, elementType);
        }

        /// <summary>
        /// Constant false: the master variant is carried by the owning Element, which leaves it out
        /// of Variants.
        /// </summary>
        [JsonProperty(Order = 11)]
        public bool IsMasterVariant => false;

        [JsonProperty(Order = 12)]
        public bool SupportsVersions
        {
            get { return _supportsVersions; }
            // Setting true creates an empty Versions list and setting false nulls it; assigning
            // the current value keeps the existing list.
            set
            {
                if (_supportsVersions != value)
                {
                    _supportsVersions = value;
                    Versions = _supportsVersions ? new List<ElementVersion>() : null;
                }
            }
        }

        [JsonProperty(Order = 13, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<ElementVersion> Versions { get; private set; }
    }
}
