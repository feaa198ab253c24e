/*
 * Repairs elements of configured item types whose mapped diagrams are linked to their container
 * instead of the element itself. For each element, the container comes from the release behaviour.
 * Container diagrams whose type matches one of the element type's diagram mappings are moved to
 * the element. If nothing was moved and the element has no mapped diagram, one new diagram is
 * created per mapping. Run always returns true.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class FixWrongConnectedRepositoryDiagrams : Configuration.StorageConverter.CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly HashSet<string> _itemTypes;

        public FixWrongConnectedRepositoryDiagrams(IContext context, Configuration.StorageConverter.OperationSetting setting)
        {
            // ItemTypes is split into a set of type names. When the setting is missing, the set is
            // empty.
            _itemTypes = setting.TryGetValue("ItemTypes", out var itemTypes) ? itemTypes.SplitValueToHashSet() : new HashSet<string>();
            _context = context;
        }
        public override bool Run(IStorage storage, Configuration.StorageConverter.ConverterOptions options)
        {
            // Only OBJ items of the configured types are loaded, filtered by the OpenElement
            // permission.
            var items = storage.FindEntities<IItem>(ItemKind.OBJ.YieldThis(), _itemTypes, null,
                null, null, null, PermissionType.OpenElement);

            foreach (var item in items)
            {
                ReleaseCycleBehaviourBase behaviour = _context.Behaviours.ReleaseBehaviour;
                var parentItem = behaviour.GetElementContainer(item);

                var parentProxy = ProxyBase.Get(_context, parentItem);
                var itemProxy = ProxyBase.Get(_context, item);

                // Elements without a resolvable container proxy or element proxy are skipped
                // entirely.
                if (parentProxy == null || itemProxy == null) continue;
                
                var itemElementTypeDiagramMappings =  itemProxy.ElementType.OrderedMappings.Where(x => x.Type == ElementMappingType.Diagram);
                // Example: if the element type maps only diagram type A and the container links
                // diagrams of types A and B, only the A diagram is moved.
                var diagrams = parentItem.GetLinkedDiagrams().Where(d => d.Type.In(itemElementTypeDiagramMappings.Select(m => m.EntityTypeString))).ToList();
                
                if (diagrams.IsNotEmpty())
                {
                    foreach (var diagram in diagrams)
                    {
                        // Links are removed from the container and the diagrams are linked to the
                        // element, so their content is kept.
                        parentItem.RemoveLinkedDiagram(diagram);
                        item.AddLinkedDiagram(diagram);
                    }
                }

                // A fresh diagram is created for each mapping only if the element has no mapped
                // diagram yet and none was moved over from the container.
                if (diagrams.Count == 0 && itemProxy.GetMappedDiagram() == null && itemElementTypeDiagramMappings.IsNotEmpty())
                {
                    foreach (var itemElementTypeDiagramMapping in itemElementTypeDiagramMappings)
                    {
                        var diagram = storage.CreateTransientDiagram().EnsureOriginKey();
                        diagram.Type = itemElementTypeDiagramMapping.EntityTypeString;
                        storage.StoreWithDependencies(diagram);
                        item.AddLinkedDiagram(diagram);
                    }
                }

            }
            // The result does not reflect whether any element was changed.
            return true;
        }
    }
}
