/*
 * Replaces the value of linked-entity attributes, which hold the origin key of another entity,
 * with text formatted from that entity. Prepare decides which attribute types to handle: the
 * configured Types list, or else all LinkedEntity attribute types of the method held in the
 * application layer storage. The storage overload covers all items and diagrams found with those
 * types, and the entity overload covers one entity. Both resolve each key, format the linked
 * entity with the Format setting, and overwrite the attribute only when the text is not empty.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class LinkedEntityAttributeToValueAttribute : CustomOperationBase
    {
        private readonly IContext _context;
        private readonly string _format;
        private readonly OperationSetting _settings;
        private readonly HashSet<string> _types;

        public LinkedEntityAttributeToValueAttribute(IContext context, OperationSetting settings)
        {
            _context = context;
            _settings = settings;
            if (_settings != null)
            {
                _types = _settings.TryGetValue("Types", out var ast)
                    ? ast.SplitValueToHashSet()
                    : null;
                // The default format is [AT_NAME]; with null settings both _types and _format stay
                // null.
                _format = _settings.TryGetValue("Format", out ast)
                    ? ast.Value
                    : "[AT_NAME]";
            }
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (!Prepare(storage, out var types))
                return false;

            // Only entities of type IItem or IDiagram are searched, and the selected attribute
            // type keys are passed along with them.
            var entities = storage.FindEntities(new[] { typeof(IItem), typeof(IDiagram) }, null, null, types.ToArray());

            if (entities.Count() == 0)
                return false;

            var entityChanged = false;

            foreach (var entity in entities)
            {
                var attributes = entity.GetAttributes(types);

                foreach (var attribute in attributes)
                {
                    // A value that is not a string, or is empty, is skipped, and so is a key that
                    // does not load as an IEntity; the attribute keeps its value.
                    var value = attribute.Value as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        var currentEntity = storage.GetPrimaryKeyByOriginKey(value)?.Load() as IEntity;
                        if (currentEntity != null)
                        {
                            // The linked entity is formatted in the attribute's culture first, and
                            // without a culture if that gives nothing; if the text is still empty
                            // the attribute keeps its key.
                            var text = currentEntity.Format(_format, _context, attribute.Culture);
                            if (string.IsNullOrEmpty(text))
                            {
                                text = currentEntity.Format(_format, _context);
                            }

                            if (!string.IsNullOrEmpty(text))
                            {
                                attribute.Value = text;
                                entityChanged = true;
                            }
                        }
                    }
                }
            }

            return entityChanged;
        }

        /// <summary>
        /// Applies the same per-attribute steps as the storage overload to one entity, using that
        /// entity's own storage, so a change to one loop should be made in the other.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
                return false;

            if (!Prepare(entity.Storage, out var types))
                return false;

            var storage = entity.Storage;
            var entityChanged = false;

            var attributes = entity.GetAttributes(types);

            foreach (var attribute in attributes)
            {
                var value = attribute.Value as string;
                if (!string.IsNullOrEmpty(value))
                {
                    var currentEntity = storage.GetPrimaryKeyByOriginKey(value)?.Load() as IEntity;
                    if (currentEntity != null)
                    {
                        var text = currentEntity.Format(_format, _context, attribute.Culture);
                        if (string.IsNullOrEmpty(text))
                        {
                            text = currentEntity.Format(_format, _context);
                        }

                        if (!string.IsNullOrEmpty(text))
                        {
                            attribute.Value = text;
                            entityChanged = true;
                        }
                    }
                }
            }   

            return entityChanged;
        }

        private bool Prepare(IStorage storage, out IEnumerable<string> types)
        {
            types = null;
            if (storage == null)
                return false;

            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            // Configured types take precedence and the method is consulted only when there is no
            // Types setting, so a missing method ends the run only in that case.
            if (method == null && _types == null)
                return false;

            types = _types;
            if (types == null)
            {
                types = method.AttributeTypes
                .Where(x => x.Value.DataType == AttributeDataType.LinkedEntity)
                .Select(x => x.Key);
            }

            // An empty list of types, such as from a method with no LinkedEntity attributes, makes
            // both Run overloads return false.
            if (types.IsEmpty())
                return false;

            return true;
        }
    }
}
