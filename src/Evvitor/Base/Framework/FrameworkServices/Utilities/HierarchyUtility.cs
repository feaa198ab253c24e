using System;
using System.Data;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Helpers for the nodes of storage hierarchies.
    /// </summary>
    public static class HierarchyUtility
    {
        /// <summary>
        /// The entity a hierarchy node stands for, loaded through the node's primary key; null
        /// when the node has no key or the key loads no entity.
        /// </summary>
        public static IEntity GetEntity(this IHierarchyNode node)
        {
            return node?.Key?.Load() as IEntity;
        }

        /// <summary>
        /// The rows of a hierarchy bulk import: one row per node with the origin keys of the
        /// parent (null for a root) and the child and the hierarchy's name, as the staging table
        /// "BulkHierarchy" takes them; the import id and the tenant are column defaults, as in the
        /// other bulk tables.
        /// </summary>
        public static DataTable CreateBulkHierarchyDataTable(this IReadonlyStorageHierarchy hierarchy, string tenant, Guid bulkImportId)
        {
            var hierarchyTable = new DataTable("BulkHierarchy");
            hierarchyTable.Columns.Add("BulkImportId", typeof(Guid)).DefaultValue = bulkImportId;
            hierarchyTable.Columns.Add("Tenant", typeof(string)).DefaultValue = tenant;
            var parentColumn = hierarchyTable.Columns.Add("ParentOriginKey", typeof(string));
            var childColumn = hierarchyTable.Columns.Add("ChildOriginKey", typeof(string));
            var nameColumn = hierarchyTable.Columns.Add("Name", typeof(string));

            foreach (var node in hierarchy.Nodes)
            {
                var row = hierarchyTable.NewRow();
                row[parentColumn] = (node.ParentKey?.Load() as IEntity)?.OriginKey ?? (object) DBNull.Value;
                row[childColumn] = node.GetEntity()?.OriginKey ?? (object) DBNull.Value;
                row[nameColumn] = node.HierarchyName ?? (object) DBNull.Value;
                hierarchyTable.Rows.Add(row);
            }

            return hierarchyTable;
        }
    }
}
