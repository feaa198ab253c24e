/*
 * Builds a lightweight reference to an entity. It fills Id, VariantId, VariantDefinitionId and
 * VersionId according to whether the release-cycle type sees the entity as an element container, a
 * version container, a version entity or none of these. It then sets facet, type, stereotype and
 * state through the base class. Element uses it for hierarchy root paths and children.
 */
using System;
using System.Globalization;

using Newtonsoft.Json;

using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Models.ReportingV1
{
    public class ElementRef : Identifiable
    {
        internal
        ElementRef(Base.Framework.IEntity entity, ContextToken token)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var rcb = token.Context.Behaviours.ReleaseBehaviour; // shortcut, may be null
            var elementType = rcb?.GetReleaseCycleElementType(entity); // elementType could be null

            // The checks run in this order and the first match wins; with no release-cycle type
            // all three are skipped.
            if (elementType?.IsElementContainer(entity) == true)
            {
                Id = entity.OriginKey;
                VariantId = elementType.SupportsVariants ? ((Base.Framework.IEntity)GetMasterVersionContainerOrLogDataInconsistency(entity, rcb))?.OriginKey : null;
                VariantDefinitionId = null;
                VersionId = null;
            }
            else if (elementType?.IsVersionContainer(entity) == true)
            {
                Id = ((Base.Framework.IEntity)rcb.GetElementContainer(entity)).OriginKey;
                VariantId = entity.OriginKey;
                VariantDefinitionId = rcb?.GetVariant(entity)?.Id;
                VersionId = null;
            }
            else if (elementType?.IsVersionEntity(entity) == true)
            {
                // For a version entity of a type with versions and variants, for example version V
                // in variant container C of element E, this yields Id E, VariantId C and VersionId
                // V; without version support Id is the entity's own key.
                Id = elementType.SupportsVersions ? ((Base.Framework.IEntity)rcb.GetElementContainer(entity)).OriginKey : entity.OriginKey;
                VariantId = elementType.SupportsVariants ? ((Base.Framework.IEntity)rcb.GetVersionContainer(entity)).OriginKey : null;;
                VariantDefinitionId = rcb?.GetVariant(entity)?.Id;
                VersionId = entity.OriginKey;
            }
            else
            {
                // An entity outside any release cycle uses its own key as both Id and VersionId.
                Id = entity.OriginKey;
                VariantId = null;
                VariantDefinitionId = null;
                VersionId = entity.OriginKey;
            }

            if (elementType == null)
            {
                CreationId = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.creation-id", entity.OriginKey, CultureInfo.InvariantCulture);
            }

            var proxy = DetermineAndSetFacetTypeStereotypeState(entity, token, elementType);
            // token.FacetView must be set here. IsRootNode stays null, and so is left out of the
            // JSON, unless the data source is hierarchical and the facet types match.
            if (token.FacetView.DataSource.IsHierarchical && token.Facet.Type.Name == proxy.FacetType.Name)
            {
                IsRootNode = token.FacetView.DataSource.IsRootNode(token, proxy);
            }
        }

        /// <summary>
        /// Always true and serialized first, marking the object as a reference.
        /// </summary>
        [JsonProperty(Order = 0)]
        public bool IsReference => true;

        [JsonProperty(Order = 11, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsRootNode { get; set; }
    }
}
