/*
 * Finds every entity that carries a links-valued attribute and writes each such attribute again,
 * deleting the stored attribute and setting the same type, culture and value. Run returns false
 * when there is no storage or method, no links-valued attribute type, or no matching entity, and
 * true otherwise. Validation failures are logged per attribute and do not stop the loop.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    using System;
    using System.Linq;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    /// <summary>
    /// Rewrites every stored links-valued attribute, so each value goes through SetAttributeValue
    /// again and is validated once more.
    /// </summary>
    public class ResetLinksValueAttributesOperation : CustomStorageOperationBase
    {
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (storage == null)
            {
                return false;
            }

            // The method's attribute type definitions come from the application layer storage's
            // context.
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            if (method == null)
            {
                return false;
            }

            // Only the keys are kept, because they also filter the entity search and the
            // attributes read per entity.
            var attributeTypes =
                method.AttributeTypes.Where(x => x.Value.DataType == AttributeDataType.LinksValue)
                    .Select(x => x.Key)
                    .ToList();

            if (attributeTypes.IsEmpty())
            {
                return false;
            }

            // Items, diagrams, shapes, users and user groups are the kinds searched; other entity
            // kinds are not rewritten.
            var entitiesWithLinksValueAttribute = storage.FindEntities(
                new[] { typeof(IItem), typeof(IDiagram), typeof(IShape), typeof(IUser), typeof(IUserGroup) },
                attributeTypeStringFilter: attributeTypes);

            if (LinqUtility.IsEmpty(entitiesWithLinksValueAttribute))
            {
                return false;
            }

            foreach (var entity in entitiesWithLinksValueAttribute)
            {
                foreach (var attribute in
                    entity.GetAttributes(attributeTypes, null))
                {
                    // Calculated attributes are derived and not stored on their own, so there is
                    // nothing to delete and write back.
                    if (((attribute as AttributeProxy)?.OriginAttribute as CalculatedAttribute) != null)
                    {
                        continue;
                    }

                    try
                    {
                        // Culture, value and type are read before Delete, because the attribute
                        // object may no longer be usable afterwards.
                        var attributeCulture = attribute.Culture;
                        var attributeValue = attribute.Value;
                        var attributeType = attribute.Type;
                        // Because the stored attribute is deleted first, the following
                        // SetAttributeValue writes the value anew instead of finding it already
                        // present.
                        storage.Delete(attribute.PrimaryKey);
                        entity.SetAttributeValue(attributeType, attributeCulture, attributeValue);
                    }
                    catch (ApplicationLayerStorage.MethodValidationException e)
                    {
                        // Only MethodValidationException is caught; it is logged and the loop goes
                        // on with the next attribute, while any other exception leaves Run.
                        e.LogException();
                    }
                }
            }

            // True even when every rewrite failed validation, because failures are only logged.
            return true;
        }
    }
}
