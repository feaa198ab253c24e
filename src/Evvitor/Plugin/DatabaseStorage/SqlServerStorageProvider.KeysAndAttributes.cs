/*
 * Expands a request for entities into the related keys stored for a tenant in SQL Server, and
 * writes entity attributes back together with the search, keyword and version data derived from
 * them. SelectEntitiesKeys sends one text batch that grows a table variable of keys step by step.
 * It then records the keys already cached into the caller's dictionaries and returns the uncached
 * ones with their storable types. SetEntitiesAttributes passes the entities and their non-null
 * attributes as table-valued parameters. A single batch then resolves reference attributes, merges
 * Attribute, SearchData and Keywords rows, and updates version columns of Entity. Queries against
 * the evvitor tables in both batches are filtered by the tenant argument.
 */
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    ///     General storage provider for all platforms that use a SQL Server relational database.
    /// </summary>
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Collects, in one round trip, the keys of the requested entities and of everything the
        /// batch pulls in with them. Keys that dbStorage's cache holds are handed to
        /// SelectEntitiesAddOrUpdateEntityCreationInformation as cache-backed creation information
        /// for result and additionalEntitiesDict; all other keys are returned so the caller can
        /// load them. Requested keys or origin keys that have no Entity row for the tenant add
        /// nothing.
        /// </summary>
        private Dictionary<Guid, string> SelectEntitiesKeys(DbStorage dbStorage,
            HashSet<Guid> entityKeys, HashSet<string> originKeys, int? timeout,
            Dictionary<Guid, DbEntityCreationInformation> result, Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict, string tenant)
        {
            // The batch grows @allEntityKeys step by step, each insert joining the rows gathered
            // so far; an insert reads the table as it stood before that statement, so each step
            // expands one level. Later steps add the diagram of each collected shape and the
            // Entity rows of type IDiagram with Type MT_FUNC_ALLOC_DGM whose ReleaseVersionKey is
            // a collected key, plus their shapes. They also add items linked through ItemRelation
            // and shapes linked through ShapeRelation, both only for items whose Kind is neither 1
            // nor 5, and the item of each shape. Duplicates and null keys are dropped only by the
            // final select.
            using (var cmd =
                new SqlCommand(
                    @"--SelectEntitiesKeys
                declare @allEntityKeys table (EntityKey uniqueidentifier, EntityType varchar(10));

                insert into @allEntityKeys select ek.Value, e.EntityType from @entityKeys ek inner join evvitor.Entity e with (nolock) on ek.Value = e.EntityKey where e.Tenant = @tenant;

                insert into @allEntityKeys select e.EntityKey, e.EntityType from evvitor.Entity e with (nolock) inner join @originKeys o on e.OriginKey = o.Value where e.Tenant = @tenant;

                --load references
                if (@loadRefs > 0)
                begin
                    insert into @allEntityKeys
                            select
                                r.SourceKey as EntityKey, r.SourceStorableType as EntityType
                            from
                                evvitor.Reference r with (nolock)
                                inner join @allEntityKeys ek on r.Tenant = @tenant and ek.EntityKey = r.TargetKey
                            union all
                            select
                                r.TargetKey as EntityKey, r.TargetStorableType as EntityType
                            from
                                evvitor.Reference r with (nolock)
                                inner join @allEntityKeys ek on r.Tenant = @tenant and ek.EntityKey = r.SourceKey
                            union all
                            select
                                r.ConnectionKey as EntityKey, r.ConnectionStorableType as EntityType
                            from
                                evvitor.Reference r with (nolock)
                                inner join @allEntityKeys ek on r.Tenant = @tenant and ek.EntityKey = r.SourceKey
                            where
                                ConnectionKey is not null
                            union all
                            select
                                r.ConnectionKey as EntityKey, r.ConnectionStorableType as EntityType
                            from
                                evvitor.Reference r with (nolock)
                                inner join @allEntityKeys ek on r.Tenant = @tenant and ek.EntityKey = r.TargetKey
                            where
                                ConnectionKey is not null
                end

                --read diagrams directly additionally.
                insert into @allEntityKeys
                select e.DiagramKey, 'IDiagram'
                from @allEntityKeys ek
                inner join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.DiagramKey is not null and e.EntityType = 'IShape' and ek.EntityKey = e.EntityKey

                if (@loadRefs in (0, 1, 3))
                begin
                    --read current versions additionally.
                    insert into @allEntityKeys
                            select v.EntityKey, v.EntityType
                            from
                                @allEntityKeys ek
                                inner join evvitor.Entity c with (nolock) on c.Tenant = @tenant and ek.EntityKey = c.EntityKey and c.Kind = 101
                                inner join evvitor.Entity v with (nolock) on v.Tenant = @tenant and v.ElementContainerKey = c.EntityKey and (v.IsReleased = 1 or v.IsLastInProcessOrReleased = 1 or v.IsReleasedOrLastInProcess = 1)
                end
                else if (@loadRefs in (2, 4))
                begin
                    --read all versions additionally
                    insert into @allEntityKeys
                            select
                                v.EntityKey, v.EntityType
                            from
                                @allEntityKeys ek
                                inner join evvitor.Entity c with (nolock) on c.Tenant = @tenant and ek.EntityKey = c.EntityKey and c.Kind = 101
                                inner join evvitor.Entity v with (nolock) on v.Tenant = @tenant and v.ElementContainerKey = c.EntityKey
                end

                --get all allocation diagrams
                declare @allocationDiagramKeys Evvitor.GuidList
                insert into @allocationDiagramKeys (Value)
                select distinct
                    aloc.EntityKey
                from
                    @allEntityKeys ek
                    inner join evvitor.Entity aloc with (nolock) on aloc.Tenant = @tenant and aloc.ReleaseVersionKey = ek.EntityKey and aloc.[EntityType] = 'IDiagram' and aloc.[Type] = 'MT_FUNC_ALLOC_DGM'

                --read allocation diagrams additionally.
                    insert into @allEntityKeys
                    select [Value] as EntityKey, 'IDiagram' as EntityType from @allocationDiagramKeys;

                --read shapes of allocation diagrams additionally.
                    insert into @allEntityKeys
                    select
                                s.EntityKey, s.EntityType
                            from
                                @allocationDiagramKeys adk
                                inner join evvitor.Entity s with (nolock) on s.Tenant = @tenant and s.DiagramKey = adk.[Value]
                            where
                                s.EntityType = 'IShape';

                -- read connection items additionally
                insert into @allEntityKeys
                select ir.SourceKey, 'IItem'
                    from @allEntityKeys ek
                    join evvitor.Entity i with (nolock)
                        on i.Tenant = @tenant and i.EntityKey = ek.EntityKey and i.EntityType = 'IItem' and i.Kind <> 1 and i.Kind <> 5
                    join evvitor.ItemRelation ir with (nolock)
                        on ir.Tenant = @tenant and ir.TargetKey = i.EntityKey

                insert into @allEntityKeys
                select ir.TargetKey, 'IItem'
                    from @allEntityKeys ek
                    join evvitor.Entity i with (nolock)
                        on i.Tenant = @tenant and i.EntityKey = ek.EntityKey and i.EntityType = 'IItem' and i.Kind <> 1 and i.Kind <> 5
                    join evvitor.ItemRelation ir with (nolock)
                        on ir.Tenant = @tenant and ir.SourceKey = i.EntityKey

                -- read connection shapes additionally
                insert into @allEntityKeys
                select sr.SourceKey, 'IShape'
                    from @allEntityKeys ek
                    join evvitor.Entity s with (nolock)
                        on s.Tenant = @tenant and s.EntityKey = ek.EntityKey and s.EntityType = 'IShape'
                    join evvitor.Entity i with (nolock)
                        on i.Tenant = @tenant and i.EntityKey = s.ItemKey and i.EntityType = 'IItem' and i.Kind <> 1 and i.Kind <> 5
                    join evvitor.ShapeRelation sr with (nolock)
                        on sr.Tenant = @tenant and sr.TargetKey = s.EntityKey

                insert into @allEntityKeys
                select sr.TargetKey, 'IShape'
                    from @allEntityKeys ek
                    join evvitor.Entity s with (nolock)
                        on s.Tenant = @tenant and s.EntityKey = ek.EntityKey and s.EntityType = 'IShape'
                    join evvitor.Entity i with (nolock)
                        on i.Tenant = @tenant and i.EntityKey = s.ItemKey and i.EntityType = 'IItem' and i.Kind <> 1 and i.Kind <> 5
                    join evvitor.ShapeRelation sr with (nolock)
                        on sr.Tenant = @tenant and sr.SourceKey = s.EntityKey

                --read items directly additionally.
                    insert into @allEntityKeys
                    select e.ItemKey as EntityKey, 'IItem' from @allEntityKeys ek inner join evvitor.Entity e with (nolock) on ek.EntityKey = e.EntityKey and e.Tenant = @tenant and e.ItemKey is not null and e.EntityType = 'IShape';

                --read current versions for all entity keys
                if (@loadRefs in (3, 4))
                begin
                    insert into @allEntityKeys
                    select v.EntityKey, v.EntityType
                    from
                        @allEntityKeys ek
                        inner join evvitor.Entity c with (nolock) on c.Tenant = @tenant and ek.EntityKey = c.EntityKey and c.Kind = 101
                        inner join evvitor.Entity v with (nolock) on v.Tenant = @tenant and v.ElementContainerKey = c.EntityKey and (v.IsReleased = 1 or v.IsLastInProcessOrReleased = 1 or v.IsReleasedOrLastInProcess = 1)
                end

                select distinct EntityKey, EntityType from @allEntityKeys where EntityKey is not null
            ")
            )
            {
                cmd.CommandType = CommandType.Text;
                // Without a timeout argument the batch may run for 600 seconds, since
                // CommandTimeout is counted in seconds.
                cmd.CommandTimeout = timeout ?? 600;

                // Both key sets travel as table-valued parameters, so any number of keys fits in
                // one command; the batch joins each of them through its Value column.
                AddStructuredParameter(cmd, "@entityKeys", new GuidsMapper(entityKeys));
                AddStructuredParameter(cmd, "@originKeys", new StringsMapper(originKeys, "OriginKey", 255));
                AddClassParameter(cmd, "@tenant", tenant);
                // @loadRefs carries the reference depth as an integer. Above 0, one level of
                // Reference rows is followed in both directions, plus their connection keys. 0, 1
                // and 3 then add the versions of each collected Kind 101 entity that have any of
                // the three release flags set, found through their ElementContainerKey; 2 and 4
                // add all of its versions instead. 3 and 4 repeat the flagged-version step at the
                // end over every key gathered by then, so depth 4 also reaches flagged versions of
                // entities found later through diagrams or relations. Other values skip both
                // version steps.
                AddStructParameter(cmd, "@loadRefs", (int)dbStorage.CurrentEntityReferenceScopeDepth);

                // The rows are materialized once because they are walked twice, for cached
                // entities and for the returned dictionary. A key occurs in several rows only when
                // it was collected with different types, because the batch ends with select
                // distinct over key and type.
                var loadedEntities = ExecuteReader(dbStorage, cmd, r => new {EntityKey = r.GetGuid(0), EntityType = r.GetString(1)}).ToArray();
                // Keys the cache cannot provide become null and are removed by ExcludeNullValues,
                // so only cached entities reach the loop; a cached key that came back with two
                // types is passed twice.
                foreach (var e in loadedEntities.Select(x =>
                {
                    DbEntity entity;
                    return dbStorage.TryGetFromCache(x.EntityKey, out entity) ? entity : null;
                }).ExcludeNullValues())
                {
                    // Cached hits are not part of the returned dictionary; they reach the caller
                    // only through this call, which also receives both requested key sets.
                    SelectEntitiesAddOrUpdateEntityCreationInformation(new DbEntityFromCacheCreationInformation(e), result, additionalEntitiesDict, entityKeys, originKeys);
                }

                // Only keys that are not already cached are returned, mapped to their storable
                // type. A key that comes back with more than one EntityType is kept once, with
                // the first type read for it.
                return loadedEntities.Where(x => !IsInCache(dbStorage, x.EntityKey)).GroupBy(x => x.EntityKey).ToDictionary(g => g.Key, g => g.First().EntityType);
            }
        }

        /// <summary>
        /// Persists the attributes of the given entities and returns the reference attribute parts
        /// that resolved to an entity of the tenant. An attribute counts as a reference when its
        /// Type is listed in ReferenceTypes for the tenant; its Value is split on '|' and each part
        /// is matched against Entity.OriginKey. Parts with no matching entity are dropped from both
        /// the returned rows and the stored value, and a reference attribute with no matching part
        /// is not stored at all. Only non-null values are sent, so an existing attribute whose new
        /// Value is null is deleted by the Attribute merge.
        /// </summary>
        private IEnumerable<SqlServer.SqlClient.SplitReferencedOriginKey> SetEntitiesAttributes(
            IEnumerable<DbEntity> entities, DbStorage storage, string tenant)
        {
            // An empty input returns before any command is built, so no database round trip
            // happens.
            if (entities.IsEmpty())
            {
                return Enumerable.Empty<SqlServer.SqlClient.SplitReferencedOriginKey>();
            }

            // The batch copies both parameters into temp tables and then runs in this order: it
            // resolves reference parts, rewrites reference values into #newAttributes, merges
            // Attribute, merges SearchData while recording its changes, updates Keywords from
            // those changes and sets version columns. Later steps read what earlier ones wrote. A
            // rewritten reference value lists each matched part once, sorted and wrapped in '||';
            // for example, stored parts b, a and b, all found, become '||a||b||'. A stored
            // Attribute row is updated when its DataType differs or its Value differs
            // case-sensitively.
            using (
                var updateAttributesCmd = new SqlCommand(
                    @"
                    set nocount on;

                    select * into #entities from @entities
                    select * into #attributes from @attributes

                    create table #splitReferencedOriginKeys
                    (
                        EntityKey      [uniqueidentifier],
                        [Type]         [nvarchar](255)      collate database_default,
                        [LCID]         [int],
                        [DataType]     [nvarchar](max)      collate database_default,
                        [Value]        [nvarchar](max)      collate database_default,
                        [TargetKey]    [uniqueidentifier]
                    );

                    --prepare references
                    insert into #splitReferencedOriginKeys
                        select a.EntityKey, a.Type, a.LCID, a.DataType, s.Value, null
                            from #attributes a with (nolock)
                            inner join evvitor.ReferenceTypes rt with (nolock) on rt.Tenant = @tenant and rt.AttributeType = a.[Type]
                            cross apply evvitor.Split(a.[Value], '|') s;
                    -- update split referenced origin keys by setting the connected entity key column or by removing not matched origin keys
                    merge into #splitReferencedOriginKeys as t
                    using (select * from evvitor.Entity e with (nolock) where e.Tenant = @tenant) as s
                    on (t.Value = s.OriginKey)
                    when matched
                        then update
                            set t.TargetKey = s.EntityKey
                    when not matched by source
                        then delete;
                    -- update #attributes by using only the found entity keys
                    select * into #newAttributes from #attributes;

                    with TARGET as
                        (select a.* from #newAttributes a inner join evvitor.ReferenceTypes rt with (nolock) on rt.Tenant = @tenant and rt.AttributeType = a.[Type])
                    merge into TARGET as t
                    using (
                        select distinct s1.EntityKey, s1.Type, s1.LCID, s1.DataType, '||' + STUFF(
                                (select
                                    '||' + s2.Value
                                    from #splitReferencedOriginKeys s2 with (nolock)
                                    where s1.EntityKey = s2.EntityKey and s1.Type = s2.Type and s1.LCID = s2.LCID
                                    group by s2.Value
                                    order by s2.Value
                                    for xml path(''), type
                                ).value('.','varchar(max)')
                                ,1,2, ''
                            ) + '||' as Value
                            from #splitReferencedOriginKeys s1) as s
                    on (t.EntityKey = s.EntityKey and t.Type = s.Type and t.LCID = s.LCID)
                    when matched
                        then update
                            set t.Value = s.Value
                    when not matched by source
                        then delete;

                    --attributes
                    with TARGET as
                    (select a.* from evvitor.Attribute a inner join #entities e with (nolock) on (a.Tenant = @tenant and a.EntityKey = e.EntityKey))
                    merge into TARGET as t
                    using (select @tenant as Tenant, EntityKey, [Type], LCID, DataType, Value, PlainTextValue from #newAttributes with (nolock) where Value is not null) as s
                    on (t.Tenant = s.Tenant and t.EntityKey = s.EntityKey and t.[Type] = s.[Type] and t.LCID = s.LCID)
                    when not matched by target
                        then insert (Tenant, EntityKey, [Type], LCID, DataType, Value, PlainTextValue) values (s.Tenant, s.EntityKey, s.[Type], s.LCID, s.DataType, s.Value, PlainTextValue)
                    when matched and t.DataType <> s.DataType or t.Value <> s.Value collate SQL_Latin1_General_CP1_CS_AS
                        then update set t.DataType = s.DataType, t.Value = s.Value, t.PlainTextValue = s.PlainTextValue
                    when not matched by source and t.Tenant = @tenant
                        then delete;

                    --search data
                    create table #searchDataChanges
                    (
                        Change      nvarchar(20)        collate database_default,
                        EntityKey   uniqueidentifier,
                        Type        nvarchar(255)       collate database_default,
                        LCID        int,
                        Value       nvarchar(max)       collate database_default
                    )
                    create nonclustered index IxTmpSearchDataChanges
                        on #searchDataChanges ([Change],[EntityKey],[Type],[LCID])
                    ;with TARGET as
                    (select a.* from evvitor.SearchData a inner join #entities e with (nolock) on (a.Tenant = @tenant and a.EntityKey = e.EntityKey))
                    merge into TARGET as t
                    using (select @tenant as Tenant, a.EntityKey, a.[Type] as AttributeType, a.LCID, isnull(a.PlainTextValue, a.Value) as Value
                        from #newAttributes a with (nolock)
                            inner join evvitor.SearchableAttribute sa with (nolock) on sa.Tenant = @tenant and a.Type = sa.AttributeType
                        where a.Value is not null) as s
                    on (t.Tenant = s.Tenant and t.EntityKey = s.EntityKey and t.[Type] = s.AttributeType and t.LCID = s.LCID)
                    when not matched by target
                        then insert (Tenant, EntityKey, Type, LCID, Value)
                                values (s.Tenant, s.EntityKey, s.AttributeType, s.LCID, s.Value)
                    when matched and (t.Value <> s.Value)
                        then update set t.Value = s.Value
                    when not matched by source and t.Tenant = @tenant
                        then delete
                    output $action, isnull(s.EntityKey, deleted.EntityKey), isnull(s.AttributeType, deleted.Type), isnull(s.LCID, deleted.LCID), s.Value into #searchDataChanges;
                    --keywords
                    delete k from evvitor.Keywords k inner join #searchDataChanges c with (nolock) on k.Tenant = @tenant and k.EntityKey = c.EntityKey and k.Type = c.Type and k.LCID = c.LCID and c.Change = 'DELETE';
                    delete c
                        from #searchDataChanges c
                        inner join evvitor.SearchableAttribute a with (nolock) on (a.Tenant = @tenant and a.AttributeType = c.[Type] and a.KeywordSearchEnabled = 0) or Change = 'DELETE';
                    with TARGET as
                    (select
                        k.*
                    from evvitor.Keywords k
                        inner join #searchDataChanges c with (nolock) on k.Tenant = @tenant and k.EntityKey = c.EntityKey and k.Type = c.Type and k.LCID = c.LCID)
                    merge into TARGET as t
                    using (select @tenant as Tenant, c.EntityKey, c.[Type], c.LCID, w.Word, w.Hits
                        from #searchDataChanges c with (nolock)
                        cross apply evvitor.SplitKeywords(c.Value, c.LCID) w) as s
                    on (t.Tenant = s.Tenant and t.EntityKey = s.EntityKey and t.[Type] = s.[Type] and t.LCID = s.LCID and t.Word = s.Word)
                    when matched
                        then update set Hits = s.Hits
                    when not matched by target
                        then insert (Tenant, EntityKey, [Type], LCID, Word, Hits)
                            values (s.Tenant, s.EntityKey, s.[Type], s.LCID, left(s.Word, 50), s.Hits)
                    when not matched by source
                        then delete;

                    --update element container / release version columns in evvitor.Entity
                    update v
                        set ElementContainerKey = c.EntityKey
                        from evvitor.Entity v
                        join #entities ve with (nolock) on v.Tenant = @tenant and v.EntityKey = ve.EntityKey
                        join #attributes a with (nolock) on v.EntityKey = a.EntityKey and a.Type = 'application/x-attribute.release-cycle.element-container-originkey'
                        join evvitor.Entity c with (nolock) on c.Tenant = @tenant and c.OriginKey = a.Value

                    update v
                    set
                        [IsLastInProcessOrReleased] = case when lipor.Value = v.OriginKey then 1 else 0 end,
                        [IsReleased] = case when r.Value = v.OriginKey then 1 else 0 end,
                        [IsReleasedOrLastInProcess] = case when rolip.Value = v.OriginKey then 1 else 0 end
                    from
                        evvitor.Entity v
                        join #entities e with (nolock)
                            on v.Tenant = @tenant and e.EntityKey = v.ElementContainerKey
                        left outer join #attributes lipor with (nolock)
                            on lipor.EntityKey = v.ElementContainerKey
                                and lipor.Type = 'application/x-attribute.release-cycle.version-originkey-last-in-process-or-released'
                        left outer join #attributes r with (nolock)
                            on r.EntityKey = v.ElementContainerKey
                                and r.Type = 'application/x-attribute.release-cycle.version-originkey-released'
                        left outer join #attributes rolip with (nolock)
                            on rolip.EntityKey = v.ElementContainerKey
                                and rolip.Type = 'application/x-attribute.release-cycle.version-originkey-released-or-last-in-process';

                    select * from #splitReferencedOriginKeys

                    set nocount off;")
            )
            {
                updateAttributesCmd.CommandType = CommandType.Text;

                AddClassParameter(updateAttributesCmd, "@tenant", tenant);
                // #entities, filled from this parameter, limits the Attribute and SearchData merge
                // targets, and through them the keyword changes, to these entities, so rows of
                // other entities are not deleted. It also picks the entities whose
                // ElementContainerKey is set from their element-container-originkey attribute. It
                // further picks the containers whose versions get their three release flags
                // recomputed: each flag becomes 1 only where the container's matching attribute
                // equals the version's OriginKey, and 0 otherwise, including when the attribute is
                // absent.
                AddStructuredParameter(updateAttributesCmd, "@entities", new EntityListMapper(entities));
                // Search data takes each attribute whose type is listed in SearchableAttribute,
                // storing PlainTextValue, or Value when that is null, and the merge outputs each
                // insert, update and delete. Keywords of deleted search rows are removed. DELETE
                // rows and rows of types with KeywordSearchEnabled 0 are then dropped from the
                // change list. The remaining changes have their words from SplitKeywords merged
                // with hit counts: new words are cut to 50 characters, and words no longer
                // produced are deleted.
                AddStructuredParameter(updateAttributesCmd, "@attributes",
                    new AttributeListMapper(entities.SelectMany(e => e.Attributes).Where(a => a.Value != null)));

                // Example: 300 entities give 300 / 3 = 100, raised to the floor of 120, so the
                // command may run 120 × 20 = 2400 seconds; 900 entities give 300 and 6000 seconds.
                // entities is enumerated again here, as it is for IsEmpty and both mappers.
                var timeout = Math.Max(entities.Count() / 3, 120);
                updateAttributesCmd.CommandTimeout = timeout * 20;

                // The rows read back are those of #splitReferencedOriginKeys left after unmatched
                // parts were deleted, so each one is a matched part in Value with TargetKey set to
                // the EntityKey of the entity whose OriginKey it equals.
                return ExecuteReader(storage, updateAttributesCmd, r => new SqlServer.SqlClient.SplitReferencedOriginKey
                {
                    EntityKey = r.GetGuid(0),
                    Type = r.GetString(1),
                    LCID = r.GetInt32(2),
                    DataType = r.GetString(3),
                    Value = r.GetString(4),
                    TargetKey = r.GetGuid(5)
                });
            }
        }
    }
}
