/*
 * Removes dangling references from linked-entity and related-entity attributes on items, diagrams,
 * shapes, users and user groups. FindAttributeTypes gathers the attribute type keys of both data
 * types from the current method. Run then finds every entity carrying one of those attributes and
 * rewrites each attribute value to keep only the origin keys that still load from storage. Run
 * returns true when at least one referenced key could not be loaded.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class CleanupRelatedEntityAttributes : CustomStorageOperationBase
    {
        /// <summary>
        /// Merges the keys of both data-type groups into one set, so a type listed under both
        /// appears once; a group missing from the method adds nothing.
        /// </summary>
        private static HashSet<string> FindAttributeTypes(IMethod method)
        {
            var attributeTypes = new HashSet<string>();

            if (method.AttributeTypesByDataType.TryGetValue(AttributeDataType.LinkedEntity, out var linkedEntityTypes))
            {
                foreach (var attributeType in linkedEntityTypes)
                {
                    attributeTypes.Add(attributeType.Key);
                }
            }

            if (method.AttributeTypesByDataType.TryGetValue(AttributeDataType.Related, out var relatedEntityTypes))
            {
                foreach (var attributeType in relatedEntityTypes)
                {
                    attributeTypes.Add(attributeType.Key);
                }
            }

            return attributeTypes;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var method = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);
            var attributeTypes = FindAttributeTypes(method);
            // Records per origin key whether it loads, so a key referenced by many attributes is
            // looked up once; every false entry marks a key that was dropped from some attribute.
            var checkResult = new Dictionary<string, bool>();

            var entities = storage.FindEntities(
                new[] { typeof(IItem), typeof(IDiagram), typeof(IShape), typeof(IUser), typeof(IUserGroup) },
                null, null, attributeTypes, null, null, null, null, null,
                LastVersionStrategy.DetectFromRole, PermissionType.OpenElement)
                .ToList();

            foreach (var entity in entities)
            {
                foreach (var attribute in entity.GetAttributes(attributeTypes))
                {
                    var originKeys = new HashSet<string>();

                    foreach (var originKey in RelatedEntitiesContext.GetOriginKeys($"{attribute.Value}"))
                    {
                        var found = checkResult.GetOrAdd(originKey, k => storage.LoadByOriginKey<IEntity>(k) != null);

                        if (found)
                            originKeys.Add(originKey);
                    }

                    // Written back for every attribute, even when nothing was dropped. For
                    // example, a value holding keys A and B where only A loads becomes just A.
                    RelatedEntitiesContext.SetOriginKeys(entity, attribute.Type, originKeys, attribute.Culture);
                }
            }

            return checkResult.Values.Any(v => !v);
        }
    }
}
