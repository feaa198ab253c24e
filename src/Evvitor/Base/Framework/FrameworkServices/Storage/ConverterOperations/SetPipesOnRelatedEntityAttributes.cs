/*
 * Makes every non-empty value of a linked-entity attribute start and end with the delimiter ||,
 * for example A||B becomes ||A||B|| while ||A|| stays as it is. A storage that supports the
 * set-pipes command does the work itself. Otherwise each entity is loaded and rewritten here, and
 * the result tells whether anything changed.
 */
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetPipesOnRelatedEntityAttributes : CustomStorageOperationBase
    {
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Only attribute types whose data type is LinkedEntity are touched.
            var linkTypes = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method)
            .AttributeTypes
            .Where(t => t.Value.DataType == AttributeDataType.LinkedEntity)
            .Select(t => t.Key);

            var query = new EntityQuerySupport();
            if (storage.Execute(query) && query.SupportedCommandTypes.Contains(typeof(ISetPipesOnAttributes)))
            {
                var command = new SetPipesOnAttributesQuery { AttributeTypes = linkTypes };
                // Reports a change only when the command succeeded and changed at least one
                // entity.
                return storage.Execute(command) &&
                       command.ChangedEntitiesCount > 0;
            }

            var changed = false;
            // A storage with a backing storage is read through that backing storage.
            var entities = storage is IStorageBacking ? ((IStorageBacking)storage).BackingStorage.GetAllEntities() : storage.GetAllEntities();
            foreach (var entity in entities)
            {
                var attributes = entity.GetAttributes(linkTypes);
                foreach (var attribute in attributes)
                {
                    var value = attribute.Value != null ? attribute.Value.ToString() : null;
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!value.StartsWith("||"))
                        {
                            value = $"||{value}";
                        }

                        if (!value.EndsWith("||"))
                        {
                            value = $"{value}||";
                        }

                        // Values are written back only when the wrapping altered them, so values
                        // that are already delimited do not count as changes.
                        if (!value.Equals(attribute.Value))
                        {
                            attribute.Value = value;
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }
    }
}
