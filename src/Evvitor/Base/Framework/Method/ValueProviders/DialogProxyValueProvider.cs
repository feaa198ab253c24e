/*
 * Lets a dialog entity show the values of the base entity behind it until the user sets its own.
 * CheckProxy resolves a dialog entity to the item proxy holding its data and to the base entity it
 * mirrors. GetValue returns the dialog's stored value once a per-attribute "is set" flag exists on
 * the item's origin item; otherwise it returns a copy of the base entity's value. SetValue raises
 * that flag and writes the value. Every member is virtual so subclasses can change the behaviour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class DialogProxyValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Resolves the dialog's item and base entity through EntityHelper, so every member of this
        /// class and its subclasses resolves them the same way.
        /// </summary>
        protected static bool CheckProxy(IEntity entity, out ItemProxy? item, out EntityProxy? baseEntity)
        {
            return EntityHelper.GetBaseEntityFromDialogEntity(entity, out baseEntity, out item);
        }

        public virtual bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            // An attribute is writable only when the method defines the entity's type and that
            // type references the attribute.
            return MethodHelper.TryFindEntityType(context.Method, entity?.Type, out var entityType) && entityType.AttributeTypeRefs.ContainsKey(type);
        }

        public virtual object? GetValue([AllowNull] IContext context, IEntity? entity, CultureInfo culture, string type)
        {
            // Determine underlying base entity
            CheckProxy(entity, out var item, out var baseEntity);

            // Determine negation
            if (StorageUtility.GetAttributeValue<bool>(item.OriginItem, StorageAttributes.GetIsSetAttribute<DialogProxyValueProvider>(this, type, culture), null))
            {
                // The flag is keyed by attribute and culture, so after SetValue has run for a
                // culture, the value stored on the origin item is returned, even when it is null.
                return StorageUtility.GetAttributeValue(item.OriginItem, type, culture);
            }

            // Determine underlying value (copied to avoid dialogs attached to base entities and render circular references)
            if (entity.OriginKey.Equals(baseEntity.OriginKey))
            {
                // When the dialog entity is its own base entity (same origin key), no underlying
                // value is shown.
                return null;
            }

            object value = baseEntity.GetAttributeValue(type, culture);

            // Cloneable values are cloned, so changes to the returned object do not reach the base
            // entity. Other values are returned as they are.
            if (value is not ICloneable cloneable)
            {
                return value;
            }

            return cloneable.Clone();
        }

        public virtual bool IsEmpty([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            // Method reference (non-method attributes are not known in ContextPool)
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                // When the method has no attribute type for this name, only a null value counts as
                // empty.
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

        public virtual IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            // Determine underlying base entity
            CheckProxy(entity, out var item, out var baseEntity);

            // Collects every storable changed by the flag and value writes, so the caller can
            // persist them together.
            var changedStorables = new List<IStorable>();

            // Remove negation
            changedStorables.AddRange(StorageUtility.SetAttributeValue(item.OriginItem, StorageAttributes.GetIsSetAttribute<DialogProxyValueProvider>(this, type, culture), true));

            // Check attribute for invariant culture
            var attributeType = context.Method?.GetAttributeType(type);
            // For culture-dependent attributes, the value is also written into every other data
            // culture that has no value yet. For example, with data cultures de, en and fr,
            // setting en also fills de and fr where they are empty. Invariant attributes skip this
            // step.
            if (attributeType != null && !attributeType.IsInvariantCulture)
            {
                var cultures = context.DataCultures.ToList();

                if (cultures.Contains(culture))
                {
                    cultures.Remove(culture);
                }

                foreach (var cover in cultures)
                {
                    var attributeValue = StorageUtility.GetAttributeValue(item.OriginItem, type, cover);
                    if (attributeValue == null)
                    {
                        changedStorables.AddRange(StorageUtility.SetAttributeValue(item.OriginItem, type, cover, value));
                    }
                }
            }

            // Negate dialog control (underlying value must be negated with after setting negation flag)
            changedStorables.AddRange(StorageUtility.SetAttributeValue(item.OriginItem, type, culture, value));

            return changedStorables;
        }
    }
}
