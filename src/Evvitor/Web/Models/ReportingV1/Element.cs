/*
 * Builds the reporting view of one entity. It first swaps the entity for its element container,
 * then, depending on the release-cycle type, either nests the master variant's versions in
 * Versions and the other variants in Variants, or reads the element's own attributes, related
 * items and content. Finally it sets facet, type, stereotype and state, and, when a hierarchy
 * token is given, its position in the tree. The ElementVariant and ElementVersion objects created
 * here fill their own data the same way. The SupportsVariants and SupportsVersions setters own the
 * two lists, so they must be set to true before anything is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Models.ReportingV1
{
    public class Element : Data
    {
        private bool _supportsVariants;

        private bool _supportsVersions;

        internal
        Element(Base.Framework.IEntity entity, ContextToken token, Options options)
            : base(options)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // A null release behaviour makes every release-cycle lookup below null, so the entity
            // is then treated as a plain element with no variants or versions.
            var rcb = token.Context.Behaviours.ReleaseBehaviour; // shortcut, may be null
            // If the release behaviour maps the entity to an element container, that container is
            // used from here on; otherwise the entity itself is. The original is kept so
            // AddVariants and AddVersions can later narrow their lists to it.
            var adjustedEntity = rcb?.GetElementContainer(entity) ?? entity;
            var elementType = rcb?.GetReleaseCycleElementType(adjustedEntity); // elementType could be null

            Id = adjustedEntity.OriginKey;

            // VariantId

            if (elementType?.SupportsVariants == true)
            {
                IsMasterVariant = true;
                // rcb is non-null here because elementType came from it. VariantId is the master
                // version container's key, and it stays null, with a warning logged, when no
                // master container exists.
                VariantId = ((Base.Framework.IEntity)GetMasterVersionContainerOrLogDataInconsistency(adjustedEntity, rcb))?.OriginKey;
                SupportsVariants = true;
                // Receives both the original and the adjusted entity so the variant list can be
                // narrowed to the requested version.
                AddVariants(entity, token, options, rcb, adjustedEntity);
            }
            else
            {
                IsMasterVariant = null;
                VariantId = null;
                SupportsVariants = false;
            }

            VariantDefinitionId = null;

            // VersionId

            var isEnableVersionIdForNonReleasableElementsFeature =
                token.Context.Storage.GetActivatedFeatureIds().Contains(
                    "EnableVersionIdForNonReleasableElementsFeature");

            // VersionId is null for a type that supports versions; for one without version support
            // it is the element's origin key only with the feature on, and null with it off.
            if (isEnableVersionIdForNonReleasableElementsFeature) VersionId = null;

            if (elementType?.SupportsVersions == true)
            {
                if (!isEnableVersionIdForNonReleasableElementsFeature) VersionId = null;
                SupportsVersions = true;
                // SupportsVersions is set first because AddVersions appends to the list its setter
                // creates; on this path the element's own attributes are not read, only those of
                // each version.
                AddVersions(entity, token, options, rcb, adjustedEntity);
            }
            else
            {
                if (isEnableVersionIdForNonReleasableElementsFeature)
                    VersionId = adjustedEntity.OriginKey;
                SupportsVersions = false;
                // Without version support the element carries the data itself, read from the
                // container rather than from the entity passed in.
                AddAttributes(adjustedEntity, token, options);
                AddRelated(adjustedEntity, token);
                AddContent(adjustedEntity, token);
            }

            if (elementType == null)
            {
                // CreationId is filled only for entities with no release-cycle type, read from the
                // creation-id attribute.
                CreationId = StorageUtility.GetAttributeValue<string>(adjustedEntity, "application/x-attribute.creation-id", adjustedEntity.OriginKey, CultureInfo.InvariantCulture);
            }

            // Also sets Facet, Type, Stereotype, State and PermaLink; the returned proxy's facet
            // type decides whether the hierarchy fields apply.
            var proxy = DetermineAndSetFacetTypeStereotypeState(adjustedEntity, token, elementType);
            // Hierarchy fields are filled only when the options carry a hierarchy token on a
            // hierarchical data source whose facet type name equals this element's; otherwise they
            // stay null and are left out of the JSON.
            if (options.HierarchyToken != null && options.HierarchyToken.FacetView.DataSource.IsHierarchical && options.HierarchyToken.Facet.Type.Name == proxy.FacetType.Name)
            {
                IsRootNode = options.HierarchyToken.FacetView.DataSource.IsRootNode(options.HierarchyToken, proxy);
                // Skip(1) drops the first entry GetRootPath yields; each remaining path node and
                // each child becomes an ElementRef built with the hierarchy token.
                RootPath = options.HierarchyToken.FacetView.DataSource.GetRootPath(options.HierarchyToken, proxy).Skip(1).Select(p => new ElementRef(p.PrimaryEntity, options.HierarchyToken)).ToList();
                Children = options.HierarchyToken.FacetView.DataSource.GetProxies(options.HierarchyToken, proxy).Select(p => new ElementRef(p.PrimaryEntity, options.HierarchyToken)).ToList();
            }
        }

        [JsonProperty(Order = 43, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<ElementRef> Children { get; set; }

        [JsonProperty(Order = 12, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsMasterVariant { get; set; }

        [JsonProperty(Order = 41, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsRootNode { get; set; }

        [JsonProperty(Order = 42, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<ElementRef> RootPath { get; set; }

        [JsonProperty(Order = 11)]
        public bool SupportsVariants
        {
            get { return _supportsVariants; }
            // Setting true creates an empty Variants list and setting false nulls it; assigning
            // the current value does nothing, so a repeated true keeps the existing list and its
            // contents.
            set
            {
                if (_supportsVariants != value)
                {
                    _supportsVariants = value;
                    Variants = _supportsVariants ? new List<ElementVariant>() : null;
                }
            }
        }

        [JsonProperty(Order = 13)]
        public bool SupportsVersions
        {
            get { return _supportsVersions; }
            // Same rule as SupportsVariants, applied to the Versions list.
            set
            {
                if (_supportsVersions != value)
                {
                    _supportsVersions = value;
                    Versions = _supportsVersions ? new List<ElementVersion>() : null;
                }
            }
        }

        [JsonProperty(Order = 32, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<ElementVariant> Variants { get; private set; }

        [JsonProperty(Order = 31, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<ElementVersion> Versions { get; private set; }

        private void AddVariants(Base.Framework.IEntity entity, ContextToken token, Options options,
            ReleaseCycleBehaviourBase rcb, Base.Framework.IEntity adjustedEntity)
        {
            // With MasterVariantOnly set, no ElementVariant objects are built and Variants stays
            // empty; the master variant appears only as this element's VariantId and Versions.
            if (options?.MasterVariantOnly != true)
            {
                Variants.AddRange(
                    rcb.GetVersionContainers(adjustedEntity)
                        .Where(vc => !rcb.IsOfMasterVariant(vc))
                        .Select(vc => new ElementVariant(vc, token, options)));
            }

            // clean up

            if (adjustedEntity != entity)
            {
                // When a version entity was requested, each variant keeps only the version whose
                // VersionId equals it, and variants left with no versions are removed; for
                // example, asking for version V keeps just the variant that holds V.
                Variants.RemoveAll(v1 =>
                {
                    v1.Versions.RemoveAll(v2 => v2.VersionId != entity.OriginKey); 
                    return v1.Versions.IsEmpty();
                });
            }
        }

        private void AddVersions(Base.Framework.IEntity entity, ContextToken token, Options options,
            ReleaseCycleBehaviourBase rcb, Base.Framework.IEntity adjustedEntity)
        {
            // Only master-variant versions that pass IsVersionOfInterest are added. Each one
            // receives this element's IsMasterVariant, which is true when variants are supported
            // and null otherwise.
            Versions.AddRange(
                rcb.GetVersionEntities(adjustedEntity, token.Role, token.User)
                    .Where(ve => rcb.IsOfMasterVariant(ve) && IsVersionOfInterest(ve))
                    .Select(ve => new ElementVersion(ve, token, options, IsMasterVariant)));

            // clean up

            if (adjustedEntity != entity)
            {
                // Narrows the list to the version originally requested when the entity passed in
                // was not the container.
                Versions.RemoveAll(v => v.VersionId != entity.OriginKey);
            }
        }
    }
}
