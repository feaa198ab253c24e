/*
 * Contract for a stored model item with a kind and a parent folder. It links to diagrams, to
 * source items and to target items. Each link kind has add, get and remove methods, where the get
 * can be filtered by type strings and the remove returns a bool. The shapes belonging to the item
 * can be listed the same way.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    public interface IItem : IEntity, IStorable
    {
        ItemKind Kind { get; set; }

        [StorageDependency]
        IFolder Parent { get; set; }

        IPrimaryKey ParentKey { get; set; }

        void AddLinkedDiagram(IDiagram diagram);

        void AddSourceItem(IItem item);

        void AddTargetItem(IItem item);

        IEnumerable<IDiagram> GetLinkedDiagrams();

        IEnumerable<IDiagram> GetLinkedDiagrams(params string[] diagramTypes);

        IEnumerable<IShape> GetShapes();

        IEnumerable<IShape> GetShapes(params string[] shapeTypes);

        IEnumerable<IItem> GetSourceItems();

        IEnumerable<IItem> GetSourceItems(params string[] itemTypes);

        IEnumerable<IItem> GetTargetItems();

        IEnumerable<IItem> GetTargetItems(params string[] itemTypes);

        bool RemoveLinkedDiagram(IDiagram diagram);

        bool RemoveSourceItem(IItem item);

        bool RemoveTargetItem(IItem item);
    }
}
