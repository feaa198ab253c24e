/*
 * A stored folder with a parent folder and its key. It lists child diagrams, child folders and
 * child items through separate methods.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    public interface IFolder : IEntity, IStorable
    {
        [StorageDependency]
        IFolder Parent { get; set; }

        IPrimaryKey ParentKey { get; set; }

        IEnumerable<IDiagram> GetChildDiagrams();

        IEnumerable<IFolder> GetChildFolders();

        IEnumerable<IItem> GetChildItems();
    }
}
