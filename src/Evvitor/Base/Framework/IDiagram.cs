/*
 * Contract for a stored diagram. It holds drawing settings (back colour, curvature size and
 * display flags) and a parent folder with its key. Linked items can be added, listed with an
 * optional type filter, and removed, with removal returning a bool. Lanes and shapes are only
 * read, through getter methods.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Evvitor.Base.Framework
{
    public interface IDiagram : IEntity, IStorable
    {
        Color BackColor { get; set; }

        SizeF CurvatureSize { get; set; }

        DiagramDisplayFlags DisplayFlags { get; set; }

        [StorageDependency]
        IFolder Parent { get; set; }

        IPrimaryKey ParentKey { get; set; }

        void AddLinkedItem(IItem item);

        /// <summary>
        /// Get the all lanes of the diagram defined
        /// </summary>
        IEnumerable<ILane> GetLanes();

        IEnumerable<IItem> GetLinkedItems();

        IEnumerable<IItem> GetLinkedItems(params string[] itemTypes);

        IEnumerable<IShape> GetShapes();

        IEnumerable<IShape> GetShapes(params string[] shapeTypes);

        bool RemoveLinkedItem(IItem item);
    }
}
