/*
 * Finds items linked to given items through an intermediate item (or, on diagrams, through an edge
 * shape), using the item and shape relation tables in SQL Server. Three overloads of
 * SearchInStorage cover three searches. The first starts from one item and also reports each
 * connection/connected pair. The second finds the items sitting between two given items. The third
 * walks shape relations on diagrams, pages the results and collects the edge, connection and shape
 * keys it passed through. Each overload builds SQL text by Direction, binds the tenant and item
 * keys as parameters, and reads rows with ExecuteReader and Get<Guid>.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Method = Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.DatabaseStorage
{
    sealed public partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Returns keys of items that reach the given item, or are reached from it, through exactly
        /// one connection item: a two-hop path over ItemRelation rows within the tenant. The out
        /// set receives one (connection, connected) pair per distinct path found.
        /// </summary>
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectionAndConnectedItemsArgs args, out HashSet<ConnectionAndConnected<Guid>> connectionsAndTheirConnectedItems)
        {
            // The out set is assigned before any early return, so every caller gets a non-null
            // set, empty when the search cannot run.
            connectionsAndTheirConnectedItems = new HashSet<ConnectionAndConnected<Guid>>();

            if (storage == null)
                return Enumerable.Empty<Guid>();

            var tenant = GetTenant(storage.Configuration);

            // A null args, or an item that is not a DbItem, ends the search with an empty result
            // and an empty out set.
            var item = args?.Item as DbItem;
            if (item == null)
                return Enumerable.Empty<Guid>();

            using (var cmd = new SqlCommand())
            {
                // Each type name becomes an N'...' literal with single quotes doubled, so ["a'b",
                // "c"] becomes "N'a''b', N'c'" and a null entry becomes N''. An empty list yields
                // an empty string, which is why each in-clause below is added only when its list
                // is not empty: "in ()" is not valid T-SQL.
                var connectionTypes = string.Join(", ", args.ConnectionTypes.Select(t => $"N'{t?.Replace("'", "''")}'"));
                var connectedTypes = string.Join(", ", args.ConnectedTypes.Select(t => $"N'{t?.Replace("'", "''")}'"));

                switch (args.Direction)
                {
                    // Source: the path runs i1 to i2 to the given item (i3), and i1 is returned as
                    // the connected key. The connected-type filter applies to i1 and the
                    // connection-type filter to i2. A Limit of zero or less omits "top", so all
                    // rows come back.
                    case Method.Direction.Source:
                        cmd.CommandText = $@"
                            select {(args.Limit <= 0 ? "" : "top " + args.Limit.ToString())}
                                i1.EntityKey as ConnectedKey,
                                i2.EntityKey as ConnectionKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation r1 with (NOLOCK) on i1.Tenant = @tenant and i1.EntityType = 'IItem' and r1.Tenant = i1.Tenant and r1.SourceKey = i1.EntityKey {(args.ConnectedTypes.IsEmpty() ? "" : "and i1.Type in (" + connectedTypes + ")")}
                                inner join evvitor.Entity i2 with (NOLOCK) on i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {(args.ConnectionTypes.IsEmpty() ? "" : "and i2.Type in (" + connectionTypes + ")")}
                                inner join evvitor.ItemRelation r2 with (NOLOCK) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey
                                inner join evvitor.Entity i3 with (NOLOCK) on i3.Tenant = r2.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = r2.TargetKey and i3.EntityKey = @{nameof(item)}Key";
                        break;
                    // Target: the path runs from the given item (i1) through i2 to i3, and i3 is
                    // returned. The filters sit on i2 and i3.
                    case Method.Direction.Target:
                        cmd.CommandText = $@"
                            select {(args.Limit <= 0 ? "" : "top " + args.Limit.ToString())}
                                i3.EntityKey as ConnectedKey,
                                i2.EntityKey as ConnectionKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation r1 with (NOLOCK) on i1.Tenant = @tenant and i1.EntityType = 'IItem' and r1.Tenant = i1.Tenant and r1.SourceKey = i1.EntityKey and i1.EntityKey = @{nameof(item)}Key
                                inner join evvitor.Entity i2 with (NOLOCK) on i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {(args.ConnectionTypes.IsEmpty() ? "" : "and i2.Type in (" + connectionTypes + ")")}
                                inner join evvitor.ItemRelation r2 with (NOLOCK) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey
                                inner join evvitor.Entity i3 with (NOLOCK) on i3.Tenant = r2.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = r2.TargetKey {(args.ConnectedTypes.IsEmpty() ? "" : "and i3.Type in (" + connectedTypes + ")")}";
                        break;
                    // Any other direction combines both paths. The union drops duplicate
                    // (connected, connection) rows, and "top" applies after the union, so Limit
                    // counts pairs from either direction together.
                    default:
                        cmd.CommandText = $@"
                            select {(args.Limit <= 0 ? "" : "top " + args.Limit.ToString())}
                                r.ConnectedKey,
                                r.ConnectionKey
                            from (
                                select
                                    i1.EntityKey as ConnectedKey,
                                    i2.EntityKey as ConnectionKey
                                from
                                    evvitor.Entity i1 with (NOLOCK)
                                    inner join evvitor.ItemRelation r1 with (NOLOCK) on i1.Tenant = @tenant and i1.EntityType = 'IItem' and r1.Tenant = i1.Tenant and r1.SourceKey = i1.EntityKey {(args.ConnectedTypes.IsEmpty() ? "" : "and i1.Type in (" + connectedTypes + ")")}
                                    inner join evvitor.Entity i2 with (NOLOCK) on i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {(args.ConnectionTypes.IsEmpty() ? "" : "and i2.Type in (" + connectionTypes + ")")}
                                    inner join evvitor.ItemRelation r2 with (NOLOCK) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey
                                    inner join evvitor.Entity i3 with (NOLOCK) on i3.Tenant = r2.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = r2.TargetKey and i3.EntityKey = @{nameof(item)}Key
                                union
                                select
                                    i3.EntityKey as ConnectedKey,
                                    i2.EntityKey as ConnectionKey
                                from
                                    evvitor.Entity i1 with (NOLOCK)
                                    inner join evvitor.ItemRelation r1 with (NOLOCK) on i1.Tenant = @tenant and i1.EntityType = 'IItem' and r1.Tenant = i1.Tenant and r1.SourceKey = i1.EntityKey and i1.EntityKey = @{nameof(item)}Key
                                    inner join evvitor.Entity i2 with (NOLOCK) on i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {(args.ConnectionTypes.IsEmpty() ? "" : "and i2.Type in (" + connectionTypes + ")")}
                                    inner join evvitor.ItemRelation r2 with (NOLOCK) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey
                                    inner join evvitor.Entity i3 with (NOLOCK) on i3.Tenant = r2.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = r2.TargetKey {(args.ConnectedTypes.IsEmpty() ? "" : "and i3.Type in (" + connectedTypes + ")")}
                            ) r";
                        break;
                }

                // Parameter names come from nameof so that "@itemKey" matches the
                // @{nameof(item)}Key text above. "@tenant" is written literally in the SQL, so
                // renaming the local tenant changes the bound name and the two no longer match.
                AddClassParameter(cmd, "@" + nameof(tenant), tenant);
                AddStructParameter(cmd, "@" + nameof(item) + "Key", item.EntityKey);

                // ToList reads every row while the command is still in scope, and the list is
                // enumerated twice below.
                var tuples =
                    ExecuteReader(storage, cmd, r => new
                    {
                        ConnectedKey = Get<Guid>(r, "ConnectedKey"),
                        ConnectionKey = Get<Guid>(r, "ConnectionKey")
                    })
                    .ToList();

                // Note the argument order: connection first, connected second, the reverse of the
                // column order. The set keeps one entry per pair as its comparer judges equality.
                connectionsAndTheirConnectedItems.UnionWith(tuples.Select(x => new ConnectionAndConnected<Guid>(x.ConnectionKey, x.ConnectedKey)));

                // The returned keys are not de-duplicated. If Y reaches the item through
                // connections C1 and C2, Y is returned twice, while the out set holds (C1, Y) and
                // (C2, Y).
                return tuples.Select(x => x.ConnectedKey);
            }
        }

        /// <summary>
        /// Returns keys of items that lie between item1 and item2 on a two-hop ItemRelation path
        /// within the tenant. Only the middle item is filtered by connection type.
        /// </summary>
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectionItemsArgs args)
        {
            // Unlike the first overload there is no out set, so a null storage or args simply
            // yields an empty sequence.
            if (storage == null || args == null)
                return Enumerable.Empty<Guid>();

            var tenant = GetTenant(storage.Configuration);

            var item1 = args.Item1 as DbItem;
            var item2 = args.Item2 as DbItem;
            if (item1 == null || item2 == null)
                return Enumerable.Empty<Guid>();
            using (var cmd = new SqlCommand())
            {
                // Built the same way as in the first overload. Here only connection types exist,
                // and they filter the middle item i1.
                var connectionTypes = string.Join(", ", args.ConnectionTypes.Select(t => $"N'{t?.Replace("'", "''")}'"));
                switch (args.Direction)
                {
                    // Source: rl1 goes from item1 to i1 and rl2 goes from i1 to item2, so the path
                    // is item1, then i1, then item2.
                    case Method.Direction.Source:
                        cmd.CommandText =
                            $@"
                            select
                                i1.EntityKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation rl1 with (NOLOCK) on i1.Tenant=@tenant and i1.EntityType = 'IItem' and rl1.Tenant=@tenant and i1.EntityKey=rl1.TargetKey and rl1.SourceKey=@{nameof(item1)}Key {(args.ConnectionTypes.IsEmpty() ? "" : $"and i1.Type in ({connectionTypes})")}
                                inner join evvitor.ItemRelation rl2 with (NOLOCK) on i1.Tenant=@tenant and rl2.Tenant=@tenant and i1.EntityKey=rl2.SourceKey and rl2.TargetKey=@{nameof(item2)}Key";
                        break;
                    // Target: the arrows are reversed, so the path is item2, then i1, then item1.
                    case Method.Direction.Target:
                        cmd.CommandText =
                            $@"
                            select
                                i1.EntityKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation rl1 with (NOLOCK) on i1.Tenant=@tenant and i1.EntityType = 'IItem' and rl1.Tenant=@tenant and i1.EntityKey=rl1.SourceKey and rl1.TargetKey=@{nameof(item1)}Key {(args.ConnectionTypes.IsEmpty() ? "" : $"and i1.Type in ({connectionTypes})")}
                                inner join evvitor.ItemRelation rl2 with (NOLOCK) on i1.Tenant=@tenant and rl2.Tenant=@tenant and i1.EntityKey=rl2.TargetKey and rl2.SourceKey=@{nameof(item2)}Key";
                        break;
                    // Any other direction returns middle items found on either path. The union
                    // removes keys found in both.
                    default:
                        cmd.CommandText =
                            $@"
                            select
                                i1.EntityKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation rl1 with (NOLOCK) on i1.Tenant=@tenant and i1.EntityType = 'IItem' and rl1.Tenant=@tenant and i1.EntityKey=rl1.TargetKey and rl1.SourceKey=@{nameof(item1)}Key {(args.ConnectionTypes.IsEmpty() ? "" : $"and i1.Type in ({connectionTypes})")}
                                inner join evvitor.ItemRelation rl2 with (NOLOCK) on i1.Tenant=@tenant and rl2.Tenant=@tenant and i1.EntityKey=rl2.SourceKey and rl2.TargetKey=@{nameof(item2)}Key
                            union
                            select
                                i1.EntityKey
                            from
                                evvitor.Entity i1 with (NOLOCK)
                                inner join evvitor.ItemRelation rl1 with (NOLOCK) on i1.Tenant=@tenant and i1.EntityType = 'IItem' and rl1.Tenant=@tenant and i1.EntityKey=rl1.SourceKey and rl1.TargetKey=@{nameof(item1)}Key {(args.ConnectionTypes.IsEmpty() ? "" : $"and i1.Type in ({connectionTypes})")}
                                inner join evvitor.ItemRelation rl2 with (NOLOCK) on i1.Tenant=@tenant and rl2.Tenant=@tenant and i1.EntityKey=rl2.TargetKey and rl2.SourceKey=@{nameof(item2)}Key
                            ";
                        break;
                }

                AddClassParameter(cmd, "@" + nameof(tenant), tenant);
                AddStructParameter(cmd, "@" + nameof(item1) + "Key", item1.EntityKey);
                AddStructParameter(cmd, "@" + nameof(item2) + "Key", item2.EntityKey);

                // nameof(item1.EntityKey) evaluates to "EntityKey", which matches the unaliased
                // i1.EntityKey column selected in every branch.
                return ExecuteReader(storage, cmd, r => Get<Guid>(r, nameof(item1.EntityKey)));
            }
        }

        /// <summary>
        /// Returns keys of items whose shapes are linked to a shape of one of the given items
        /// through an intermediate edge shape, using ShapeRelation rows. Results are paged by
        /// distinct entity. The edge, connection and shape keys seen on every returned path go into
        /// additionalEntities.
        /// </summary>
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IViaShapesConnectedItemsArgs args, out HashSet<Guid> additionalEntities)
        {
            // Assigned before the early returns, so callers always receive a non-null set.
            additionalEntities = new HashSet<Guid>();

            if (storage==null)
                return Enumerable.Empty<Guid>();

            var tenant = GetTenant(storage.Configuration);

            // Entries that are not DbItem become null and are removed. When nothing remains, the
            // search returns empty without touching the database.
            var items = (args?.Items).CheckNull().Select(i => i as DbItem).ExcludeNullValues();
            if (items.IsEmpty())
                return Enumerable.Empty<Guid>();

            // The Paging object from args is adjusted in place and later receives
            // HasProbablyMorePages, so the caller sees the normalised values. A PageSize of zero
            // or less becomes int.MaxValue / 2, which in practice puts every result on page 1. A
            // Page of zero or less becomes 1.
            var paging = args.Paging??new Paging();
            if (paging.PageSize <= 0)
                paging.PageSize = int.MaxValue / 2;
            if (paging.Page <= 0)
                paging.Page = 1;

            using (var cmd = new SqlCommand())
            {
                // Type lists become quoted literal lists as in the other overloads. Here each list
                // is tested against both a shape type and its item type.
                var connectionTypes = string.Join(", ", args.ConnectionShapeOrItemTypes.CheckNull().Select(t => $"N'{t?.Replace("'", "''")}'"));
                var connectedTypes = string.Join(", ", args.ConnectedShapeOrItemTypes.CheckNull().Select(t => $"N'{t?.Replace("'", "''")}'"));
                // Item keys are written into the SQL text as N'...' literals rather than
                // parameters. The key's text form is placed directly between the quotes.
                var itemsKeys = string.Join(", ", items.Select(i => $"N'{i.EntityKey}'"));

                var outgoing = string.Empty;
                // Built unless Direction is Target. r1 points from the edge shape s2 into the
                // given item's shape s1, and r2 points from s3 into s2. s2's item is the
                // connection and s3's item is returned. Shapes and items are joined through
                // ItemKey, and every join stays within the tenant.
                if (args.Direction != Method.Direction.Target)
                    outgoing =
                        $@"
                        select
                            i3.EntityKey as EntityKey, s1.DiagramKey as DiagramKey,
                            s2.EntityKey as EdgeKey, i2.EntityKey as ConnectionKey,
                            s3.EntityKey as RelatedShapeKey, s1.EntityKey as ShapeKey
                        from
                            evvitor.Entity i1 with (NOLOCK)
                            inner join evvitor.Entity s1 with (NOLOCK) on
                                s1.Tenant = i1.Tenant and i1.EntityType = 'IItem' and s1.ItemKey = i1.EntityKey and s1.EntityType = 'IShape'
                            inner join evvitor.ShapeRelation r1 with (NOLOCK)
                                on r1.Tenant = s1.Tenant and r1.TargetKey = s1.EntityKey
                            inner join evvitor.Entity s2 with (NOLOCK) on
                                s2.Tenant = r1.Tenant and s2.EntityKey = r1.SourceKey and s2.EntityType = 'IShape'
                            inner join evvitor.Entity i2 with (NOLOCK) on
                                i2.Tenant = s2.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = s2.ItemKey
                            inner join evvitor.ShapeRelation r2 with (NOLOCK) on
                                r2.Tenant = s2.Tenant and r2.TargetKey = s2.EntityKey
                            inner join evvitor.Entity s3 with (NOLOCK) on
                                s3.Tenant = r2.Tenant and s3.EntityKey = r2.SourceKey and s3.EntityType = 'IShape'
                            inner join evvitor.Entity i3 with (NOLOCK) on
                                i3.Tenant = s3.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = s3.ItemKey
                        where i1.Tenant = @tenant and i1.EntityKey  in ({itemsKeys})
                            {(args.ConnectionShapeOrItemTypes.IsEmpty() ? "" : $"and (s2.Type in ({connectionTypes}) or i2.Type in ({connectionTypes}))")}
                            {(args.ConnectedShapeOrItemTypes.IsEmpty() ? "" : $"and (s3.Type in ({connectedTypes}) or i3.Type in ({connectedTypes}))")}";
                var incoming = string.Empty;
                // Built unless Direction is Source. This is the mirror path, where relations point
                // outward: s1 to s2, then s2 to s3.
                if (args.Direction != Method.Direction.Source)
                    incoming =
                        $@"
                        select
                            i3.EntityKey as EntityKey, s1.DiagramKey as DiagramKey,
                            s2.EntityKey as EdgeKey, i2.EntityKey as ConnectionKey,
                            s3.EntityKey as RelatedShapeKey, s1.EntityKey as ShapeKey
                        from
                            evvitor.Entity i1 with (NOLOCK)
                            inner join evvitor.Entity s1 with (NOLOCK) on
                                s1.Tenant = i1.Tenant and i1.EntityType = 'IItem' and s1.ItemKey = i1.EntityKey and s1.EntityType = 'IShape'
                            inner join evvitor.ShapeRelation r1 with (NOLOCK)
                                on r1.Tenant = s1.Tenant and r1.SourceKey = s1.EntityKey
                            inner join evvitor.Entity s2 with (NOLOCK) on
                                s2.Tenant = r1.Tenant and s2.EntityKey = r1.TargetKey and s2.EntityType = 'IShape'
                            inner join evvitor.Entity i2 with (NOLOCK) on
                                i2.Tenant = s2.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = s2.ItemKey
                            inner join evvitor.ShapeRelation r2 with (NOLOCK) on
                                r2.Tenant = s2.Tenant and r2.SourceKey = s2.EntityKey
                            inner join evvitor.Entity s3 with (NOLOCK) on
                                s3.Tenant = r2.Tenant and s3.EntityKey = r2.TargetKey and s3.EntityType = 'IShape'
                            inner join evvitor.Entity i3 with (NOLOCK) on
                                i3.Tenant = s3.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = s3.ItemKey
                        where i1.Tenant = @tenant and i1.EntityKey  in ({itemsKeys})
                            {(args.ConnectionShapeOrItemTypes.IsEmpty() ? "" : $"and (s2.Type in ({connectionTypes}) or i2.Type in ({connectionTypes}))")}
                            {(args.ConnectedShapeOrItemTypes.IsEmpty() ? "" : $"and (s3.Type in ({connectedTypes}) or i3.Type in ({connectedTypes}))")}";

                // With Both, the two halves are joined by union, which also drops duplicate rows.
                // With Source or Target one half is an empty string, so no union keyword is
                // emitted.
                var union = (args.Direction == Method.Direction.Both) ? "union" : string.Empty;

                // DENSE_RANK over EntityKey minus 1 gives a zero-based number shared by all rows
                // of the same entity. Integer division then assigns pages by distinct entity, not
                // by row. With PageSize 10, entities ranked 0 to 9 go to page 1 and 10 to 19 to
                // page 2. Rows come back in that rank order. DiagramKey is selected inside the
                // halves but dropped by the outer select.
                var cmdText =
                    $@"
                    select
                        x.EntityKey,
                        x.EdgeKey,
                        x.ConnectionKey,
                        x.RelatedShapeKey,
                        x.ShapeKey
                    from (
                        select
                            r.Row as Row,
                            r.Row/{paging.PageSize}+1 as Page,
                            r.EntityKey,
                            r.EdgeKey,
                            r.ConnectionKey,
                            r.RelatedShapeKey,
                            r.ShapeKey
                        from (
                            select
                                DENSE_RANK() over (order by u.EntityKey) -1 as Row,
                                u.EntityKey,
                                u.EdgeKey,
                                u.ConnectionKey,
                                u.RelatedShapeKey,
                                u.ShapeKey
                            from (
                                {outgoing}
                                {union}
                                {incoming}
                            ) u
                        ) r
                    ) x
                    where
                        x.Page = {paging.Page}
                    order by x.Row";
                // Only @tenant is a parameter here. Item keys, type lists, page size and page
                // number are all part of the text.
                cmd.CommandText = cmdText;
                AddClassParameter(cmd, "@" + nameof(tenant), tenant);

                // ToList reads all rows before the count check below and before the rows are
                // walked twice.
                var tuples =
                    ExecuteReader(
                        storage,
                        cmd,
                        r => new
                        {
                            EntityKey = Get<Guid>(r, "EntityKey"),
                            EdgeKey = Get<Guid>(r, "EdgeKey"),
                            ConnectionKey = Get<Guid>(r, "ConnectionKey"),
                            RelatedShapeKey = Get<Guid>(r, "RelatedShapeKey"),
                            ShapeKey = Get<Guid>(r, "ShapeKey"),
                        }).ToList();

                // Every row adds its path keys. The set keeps one copy when several paths share an
                // edge, connection or shape.
                foreach (var tuple in tuples)
                {
                    additionalEntities.Add(tuple.EdgeKey);
                    additionalEntities.Add(tuple.ConnectionKey);
                    additionalEntities.Add(tuple.ShapeKey);
                    additionalEntities.Add(tuple.RelatedShapeKey);
                }

                // The count is of rows, and one entity can span several rows. With PageSize 2, a
                // single entity reached along three paths gives 3 rows and sets the flag to true.
                paging.HasProbablyMorePages = tuples.Count >= paging.PageSize;

                // One key is yielded per row, so an entity reached along several paths appears
                // once per path.
                return tuples.Select(x => x.EntityKey);
            }
        }
    }
}
