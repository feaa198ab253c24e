using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// A ValueProvider only to be referenced in a ui method with values to be referenced from an entity that is accessible through the linking entity of an item type <see cref="ItemProxy"/> the context is currently emitting.
    /// </summary>
    public class DialogProxyLinkedEntityValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Always returns <c>true</c>.
        /// </summary>
        /// <param name="context">The context to execute in.</param>
        /// <param name="entity">The entity that the referencing attribute would be assigned to</param>
        /// <param name="culture">The culture used to obtain a value.</param>
        /// <param name="type">The type that is obtainable by the value provider, i.e. an attribute type.</param>
        /// <returns><c>true</c> for all inputs</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }


        /// <summary>
        /// Gets the value of an attribute.
        /// </summary>
        /// <param name="context">The context to execute in.</param>
        /// <param name="entity">The entity that the referencing attribute would be assigned to</param>
        /// <param name="culture">The culture used to obtain a value.</param>
        /// <param name="type">The type that is obtainable by the value provider, i.e. an attribute type.</param>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Returns null unless the proxy resolves to a property grouped in a related context.
            if (!CheckProxy(context, entity, type, out ItemProxy item, out ContextToken contextToken, out IEntity baseEntity, out FacetView facetView, out ProxyBase baseProxy, out FacetViewProperty baseProperty))
            {
                return null;
            }

            object baseValue = item.OriginItem.GetAttributeValue(type, culture);
            // Once the dialog has stored a value for this attribute and culture, the stored value
            // wins over anything derived from the base proxy.
            if (item.OriginItem.GetAttributeValue<bool>(StorageAttributes.GetIsSetAttribute(this, type, culture)))
            {
                return baseValue;
            }

            // When the dialog proxy is the base proxy itself, no linked value is derived.
            if (entity.OriginKey.Equals(baseProxy.OriginKey))
            {
                return null;
            }

            // prevent a StackOverflowException if the user wants to set values in a proxy where the proxy normally is deactivated because of a recursion
            if (baseProperty.GroupItem is RelatedEntitiesContext related)
            {
                return RelatedEntitiesContext.ObtainAttributeValue(RelatedEntitiesContext.GetOriginKeys(baseProxy.PrimaryEntity, related.RelationAttribute));
            }


            // Reading through the property getter yields the linked entities currently shown for
            // the base proxy.
            if (!(baseProperty.Getter(baseProxy, contextToken) is RelatedContext adapter))
            {
                return null;
            }

            return RelatedEntitiesContext.ObtainAttributeValue(adapter.ItemsSource.Select(v => v.EntityOriginKey));
        }

        /// <summary>
        /// Checks, if a value as provided by this value provider is empty.
        /// </summary>
        /// <param name="context">The context to execute in.</param>
        /// <param name="entity">The entity that the referencing attribute would be assigned to</param>
        /// <param name="culture">The culture used to obtain a value.</param>
        /// <param name="type">The type that is obtainable by the value provider, i.e. an attribute type.</param>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Without a known attribute type, emptiness falls back to a null check. Either way
            // GetValue runs, including the full proxy resolution.
            if (!context.Method.TryGetAttributeType(type, out var attributeType))
            {
                return GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(GetValue(context, entity, culture, type));
        }

        /// <summary>
        /// Prepares the changes of setting a value on a dialog proxy.
        /// </summary>
        /// <param name="context">The context to execute in.</param>
        /// <param name="entity">The entity that the referencing attribute would be assigned to</param>
        /// <param name="culture">The culture used to obtain a value.</param>
        /// <param name="type">The type that is obtainable by the value provider, i.e. an attribute type.</param>
        /// <param name="value">An attribute-specific value appropriate to the type to be set.</param>
        /// <returns>a list of entities that need to be stored</returns>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (!CheckProxy(context, entity, type, out ItemProxy item, out ContextToken contextToken, out var baseEntity, out var facetView, out ProxyBase baseProxy, out var baseProperty))
            {
                return Enumerable.Empty<IStorable>();
            }

            List<IStorable> result = new List<IStorable>();

            // Marks the attribute as explicitly set, so GetValue returns the stored value from
            // then on.
            result.AddRange(item.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute(this, type, culture), true));

            var attributeType = context.Method.GetAttributeType(type);

            if (attributeType != null)
            {
                if (!attributeType.IsInvariantCulture)
                {
                    // if this attribute is not invariant, we need to set all missing cultures with this value

                    List<CultureInfo> cultureInfos = context.DataCultures.ToList();
                    // The edited culture is excluded here and written last, below,
                    // unconditionally.
                    if (cultureInfos.Contains(culture))
                    {
                        cultureInfos.Remove(culture);
                    }
                    foreach (CultureInfo attributeCulture in cultureInfos)
                    {
                        // Only cultures still without a value get the new one; existing
                        // translations are kept.
                        var cultureValue = item.OriginItem.GetAttributeValue(type, attributeCulture);
                        if (cultureValue == null)
                        {
                            result.AddRange(item.OriginItem.SetAttributeValue(type, attributeCulture, value));
                        }
                    }
                }
            }

            result.AddRange(item.OriginItem.SetAttributeValue(type, culture, value));

            return result;
        }

        /// <summary>
        /// Throws for anything but a dialog proxy item. Returns false, leaving later outputs null,
        /// when any step of the resolution fails.
        /// </summary>
        protected virtual bool CheckProxy(IContext context, IEntity entity, string type, out ItemProxy item, out ContextToken contextToken, out IEntity baseEntity, out FacetView facetView, out ProxyBase baseProxy, out FacetViewProperty baseProperty)
        {
            contextToken = null; 
            baseEntity = null; 
            facetView = null; 
            baseProxy = null; 
            baseProperty = null;

            item = entity as ItemProxy;
            if (item?.Kind != ItemKind.DialogProxy)
            {
                throw new InvalidOperationException(string.Format($"{nameof(DialogProxyValueProvider)} can only be used this items of kind {ItemKind.DialogProxy}."));
            }

            // The base-key links are tried in this order; the first one that resolves wins.
            IEntity linkSource = entity.GetBaseEntity(new[] { "application/x-attribute.base-key" }) ??
                               entity.GetBaseEntity(new[] { "application/x-attribute.base-version-key" }) ??
                               entity.GetBaseEntity(new[] { "application/x-attribute.base-context-key" });

            if (linkSource == null)
            {
                linkSource = entity;
            }

            // Only an EntityProxy can serve as the base. Any other entity type ends the check.
            baseEntity = linkSource as EntityProxy;
            if (baseEntity == null)
            {
                return false;
            }

            Facet detectedFacet = context.Rules?.DetermineFacet(baseEntity);
            if (detectedFacet == null)
            {
                return false;
            }

            // facetView is still null at this point; the detail token creation supplies the real
            // facet view.
            if (ContextToken.TryCreateDetailViewContextToken(
                    new ContextToken(context,
                        Role.Editor,
                        context.Storage.CurrentUserEntity,
                        detectedFacet,
                        facetView,
                        StorageUtility.YieldThis(baseEntity.Type)),
                    StorageUtility.YieldThis(baseEntity.Type),
                    out ContextToken detailContextToken) == false)
            {
                return false;
            }

            facetView = detailContextToken.FacetView;

            baseProxy = facetView.DataSource.GetProxy(detailContextToken, baseEntity.OriginKey);

            if (baseProxy == null)
            {
                return false;
            }

            contextToken = ContextToken.CreateContextTokenWithExtendedFilters(detailContextToken, baseProxy);

            // The ATX_MODIFIED_ prefix is removed, so the modified variant and the plain attribute
            // map to the same base property.
            baseProperty = facetView.DataSource.GetProperty(contextToken, type.Replace("ATX_MODIFIED_", string.Empty));

            return baseProperty?.GroupItem is RelatedContextBase;
        }
    }
}
