/*
 * Runs two kinds of tenant-scoped searches against SQL Server and maps the rows back into
 * framework results. The connected-shape search builds a two-hop join: shape, relation, edge
 * shape, relation, shape. It returns the shapes at the far end and collects the edge shapes
 * through an out set. The group search pivots per-entity search values into one column per
 * requested attribute and counts entities for each combination of values. Both build SQL text,
 * bind @tenant and the other parameters through AddClassParameter/AddStructParameter, and map rows
 * through ExecuteReader.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.Method;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectedShapesArgs args, out HashSet<Guid> edges)
        {
            // The out set is created before any early return, so callers get an empty set rather
            // than null when nothing is searched.
            edges = new HashSet<Guid>();

            if (storage is null)
            {
                return Enumerable.Empty<Guid>();
            }

            // A null args or a shape that is not a DbShape yields no results, because the query
            // needs the shape's EntityKey for @shapeKey.
            if (!(args?.Shape is DbShape dbShape))
            {
                return Enumerable.Empty<Guid>();
            }

            // Only s1 is compared to @tenant, and each later join carries s1's tenant forward, so
            // all five tables stay within one tenant.
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand command = new SqlCommand())
            {
                // Type names are inlined as N'...' literals with single quotes doubled, so O'Hara
                // becomes N'O''Hara'. A null entry becomes N''.
                string et = string.Join(", ", args.EdgeTypes.Select((string t) => $"N'{t?.Replace("'", "''")}'"));
                string st = string.Join(", ", args.ShapeTypes.Select((string t) => $"N'{t?.Replace("'", "''")}'"));

                // In Target the given shape is s3: rows are shapes s1 that point to an edge s2
                // which points to it, and ShapeTypes filters s1. In Source the given shape is s1
                // and the connected shape is s3. Any other direction unions both shapes of query;
                // union drops identical (ConnectedKey, EdgeKey) pairs and top applies to the
                // combined set. A Limit of 10 gives "top 10"; zero or less adds no top. An empty
                // EdgeTypes or ShapeTypes list omits that filter.
                command.CommandText = args.Direction switch
                {
                    Direction.Target => $@"
                            select {(args.Limit > 0 ? "top " + args.Limit : "")}
                                s1.EntityKey as ConnectedKey,
                                s2.EntityKey as EdgeKey
                            from
                                evvitor.Entity s1 with (NOLOCK)
                                inner join evvitor.ShapeRelation r1 with (NOLOCK) on s1.Tenant = @tenant and r1.Tenant = s1.Tenant and r1.SourceKey = s1.EntityKey {(args.ShapeTypes.IsEmpty() ? "" : $"and s1.Type in ({st})")} and s1.EntityType = 'IShape'
                                inner join evvitor.Entity s2 with (NOLOCK) on s2.Tenant = r1.Tenant and s2.EntityKey = r1.TargetKey {(args.EdgeTypes.IsEmpty() ? "" : $"and s2.Type in ({et})")} and s2.EntityType = 'IShape'
                                inner join evvitor.ShapeRelation r2 with (NOLOCK) on r2.Tenant = s2.Tenant and r2.SourceKey = s2.EntityKey
                                inner join evvitor.Entity s3 with (NOLOCK) on s3.Tenant = r2.Tenant and s3.EntityKey = r2.TargetKey and s3.EntityKey = @shapeKey and s3.EntityType = 'IShape'",
                    Direction.Source => $@"
                            select {(args.Limit > 0 ? "top " + args.Limit : "")}
                                s3.EntityKey as ConnectedKey,
                                s2.EntityKey as EdgeKey
                            from
                                evvitor.Entity s1 with (NOLOCK)
                                inner join evvitor.ShapeRelation r1 with (NOLOCK) on s1.Tenant = @tenant and r1.Tenant = s1.Tenant and r1.SourceKey = s1.EntityKey and s1.EntityKey = @shapeKey and s1.EntityType = 'IShape'
                                inner join evvitor.Entity s2 with (NOLOCK) on s2.Tenant = r1.Tenant and s2.EntityKey = r1.TargetKey {(args.EdgeTypes.IsEmpty() ? "" : $"and s2.Type in ({et})")} and s2.EntityType = 'IShape'
                                inner join evvitor.ShapeRelation r2 with (NOLOCK) on r2.Tenant = s2.Tenant and r2.SourceKey = s2.EntityKey
                                inner join evvitor.Entity s3 with (NOLOCK) on s3.Tenant = r2.Tenant and s3.EntityKey = r2.TargetKey {(args.ShapeTypes.IsEmpty() ? "" : $"and s3.Type in ({st})")} and s3.EntityType = 'IShape'",
                    _ => $@"
                            select {(args.Limit > 0 ? "top " + args.Limit : "")}
                                r.ConnectedKey,
                                r.EdgeKey
                            from (
                                select
                                    s1.EntityKey as ConnectedKey,
                                    s2.EntityKey as EdgeKey
                                from
                                    evvitor.Entity s1 with (NOLOCK)
                                    inner join evvitor.ShapeRelation r1 with (NOLOCK) on s1.Tenant = @tenant and r1.Tenant = s1.Tenant and r1.SourceKey = s1.EntityKey {(args.ShapeTypes.IsEmpty() ? "" : $"and s1.Type in ({st})")} and s1.EntityType = 'IShape'
                                    inner join evvitor.Entity s2 with (NOLOCK) on s2.Tenant = r1.Tenant and s2.EntityKey = r1.TargetKey {(args.EdgeTypes.IsEmpty() ? "" : $"and s2.Type in ({et})")} and s2.EntityType = 'IShape'
                                    inner join evvitor.ShapeRelation r2 with (NOLOCK) on r2.Tenant = s2.Tenant and r2.SourceKey = s2.EntityKey
                                    inner join evvitor.Entity s3 with (NOLOCK) on s3.Tenant = r2.Tenant and s3.EntityKey = r2.TargetKey and s3.EntityKey = @shapeKey and s3.EntityType = 'IShape'
                                union
                                select
                                    s3.EntityKey as ConnectedKey,
                                    s2.EntityKey as EdgeKey
                                from
                                    evvitor.Entity s1 with (NOLOCK)
                                    inner join evvitor.ShapeRelation r1 with (NOLOCK) on s1.Tenant = @tenant and r1.Tenant = s1.Tenant and r1.SourceKey = s1.EntityKey and s1.EntityKey = @shapeKey and s1.EntityType = 'IShape'
                                    inner join evvitor.Entity s2 with (NOLOCK) on s2.Tenant = r1.Tenant and s2.EntityKey = r1.TargetKey {(args.EdgeTypes.IsEmpty() ? "" : $"and s2.Type in ({et})")} and s2.EntityType = 'IShape'
                                    inner join evvitor.ShapeRelation r2 with (NOLOCK) on r2.Tenant = s2.Tenant and r2.SourceKey = s2.EntityKey
                                    inner join evvitor.Entity s3 with (NOLOCK) on s3.Tenant = r2.Tenant and s3.EntityKey = r2.TargetKey {(args.ShapeTypes.IsEmpty() ? "" : $"and s3.Type in ({st})")} and s3.EntityType = 'IShape'
                            ) r"
                };

                // These names must match the @tenant and @shapeKey placeholders used in every
                // branch of the text above.
                AddClassParameter(command, "@tenant", tenant);
                AddStructParameter(command, "@shapeKey", dbShape.EntityKey);

                // Materializing once lets both the edge set and the returned keys come from the
                // same rows without reading the command twice.
                var connectedShapes = ExecuteReader(
                    storage,
                    command,
                    r => new
                    {
                        ConnectedKey = Get<Guid>(r, "ConnectedKey"),
                        EdgeKey = Get<Guid>(r, "EdgeKey")
                    }).ToList();

                // The HashSet collapses edges that link to several connected shapes into one key
                // each.
                edges.UnionWith(connectedShapes.Select(x => x.EdgeKey));

                // A shape reached through two different edges appears twice here, once per row.
                return connectedShapes.Select(x => x.ConnectedKey);
            }
        }

        /// <summary>
        /// Returns one (group key, entity count) tuple per distinct combination of attribute
        /// values. Null storage, null args or an empty GroupByAttributes list yields an empty
        /// sequence without querying.
        /// </summary>
        protected override IEnumerable<Tuple<object, int>> SearchInStorage(DbStorage storage, IGroupArgs groupArgs)
        {
            if (storage is null || groupArgs is null || groupArgs.GroupByAttributes.IsEmpty())
            {
                return Enumerable.Empty<Tuple<object, int>>();
            }

            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand command = new SqlCommand("evvitor.Search"))
            {
                // Each attribute name has its surrounding brackets trimmed, then is bracket-quoted
                // with ']' doubled: "[Color]" becomes "[Color]" and "a]b" becomes "[a]]b]". These
                // are the pivot, select and group-by column names.
                string attributeList =
                    string.Join(",", groupArgs.GroupByAttributes.Select((s) => "[" + s.Trim('[', ']').Replace("]", "]]") + "]"));
                // The same names, in the same order, as quoted string literals, used to match
                // SearchData.Type rows to pivot columns.
                string typeList =
                    string.Join(",", groupArgs.GroupByAttributes.Select((s) => "'" + s.Trim('[', ']').Replace("'", "''") + "'"));
                string entityList = string.Join(", ", groupArgs.EntityTypeFilter.Select(t => $"N'{t.Name}'"));
                // Type strings are inlined as N'...' literals with single quotes doubled; an empty
                // filter list omits the clause below.
                string typeString = string.Join(", ", groupArgs.TypeStringFilter.Select(t => $"N'{t?.Replace("'", "''")}'"));

                command.CommandType = System.Data.CommandType.Text;
                // Subquery m picks the distinct tenant entities that pass the type filters. With
                // ExcludeNullValues it also requires at least one non-null requested value in
                // @culture or LCID 127. Subquery a pivots each entity's SearchData rows into one
                // row with a column per attribute, taking max(Value) when several rows share a
                // type. The left join keeps entities with no values, so their columns are null and
                // they form the all-null group unless excluded. count(m.EntityKey) then counts
                // entities per value combination.
                command.CommandText = $@"
                    select {attributeList}, count(m.EntityKey) as GroupCount
                    from
                        (
                            select distinct
                                m1.EntityKey,
                                m1.EntityType
                            from
                                evvitor.Entity m1 with (NOLOCK)
                                inner join evvitor.SearchData s with (NOLOCK)
                                    on s.Tenant = m1.Tenant
                                    and s.EntityKey = m1.EntityKey
                            where
                                m1.Tenant = @tenant
                                {(groupArgs.EntityTypeFilter.IsEmpty() ? "" : $"and m1.EntityType in ({entityList})")}
                                {(groupArgs.TypeStringFilter.IsEmpty() ? "" : $"and m1.Type in ({typeString})")}
                                {(groupArgs.ExcludeNullValues ? $"and s.LCID in (@culture,127)" : "")}
                                {(groupArgs.ExcludeNullValues ? $"and s.Type in ({typeList})" : "")}
                                {(groupArgs.ExcludeNullValues ? $"and s.Value is not null" : "")}
                        ) m left outer join
                        (
                            select EntityKey, EntityType, {attributeList}
                            from
                            (
                                select s.EntityKey, e.EntityType, s.Type, s.Value
                                from
                                    evvitor.Entity e with (NOLOCK)
                                    inner join evvitor.SearchData s with (NOLOCK)
                                        on s.Tenant = e.Tenant
                                        and s.EntityKey = e.EntityKey
                                where e.Tenant = @tenant
                                    and s.LCID in (@culture,127)
                                    and s.Type in ({typeList})
                                    {(groupArgs.ExcludeNullValues ? $"and s.Value is not null" : "")}
                            ) d
                            pivot
                            (
                                max(Value)
                                for Type in ({attributeList})
                            ) piv
                        ) a  on m.EntityKey = a.EntityKey
                where 0 = 0
                    group by {attributeList}";

                AddClassParameter(command, "@tenant", tenant);
                // The args culture's LCID is used when given; otherwise the data culture from
                // ExternalServices supplies it.
                AddStructParameter(command, "@culture", groupArgs.Culture?.LCID ?? ExternalServices.GetDataCulture().LCID);

                int groupByAttributeCount = groupArgs.GroupByAttributes.Count();
                // With one attribute the group key is a single string or null. With several it is
                // an object array in attribute order: for attributes Color and Size, a row ("red",
                // NULL, 4) gives key {"red", null} and count 4.
                var getGroupKey = groupByAttributeCount == 1
                    ? new Func<SqlDataReader, object>(r =>
                    {
                        // Database nulls become null keys so entities without a value still form
                        // their own group.
                        if (r[0] != System.DBNull.Value)
                        {
                            return r.GetString(0);
                        }

                        return null;
                    })
                    : new Func<SqlDataReader, object>(r =>
                    {
                        return Enumerable.Range(0, groupByAttributeCount)
                            .Select(i =>
                            {
                                if (r[i] != System.DBNull.Value)
                                {
                                    return r.GetString(i);
                                }

                                return null;
                            }).ToArray();
                    });

                return ExecuteReader(
                    storage,
                    command,
                    r =>
                    {
                        var key = getGroupKey(r);
                        // GroupCount follows the attribute columns, so its ordinal equals the
                        // attribute count: with two attributes it is column 2.
                        int groupCount = r.GetInt32(groupArgs.GroupByAttributes.Count());

                        return new Tuple<object, int>(key, groupCount);
                    });
            }
        }
    }
}
