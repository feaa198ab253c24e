/*
 * Writes a batch of changed entities for one tenant into SQL Server tables. Each method passes its
 * rows as table-valued parameters, copies them into temp tables and runs a MERGE that matches on
 * Tenant plus the entity key. The entity and file methods only insert or update. The item-relation
 * and link methods replace the whole relation set of each submitted entity, deleting rows that
 * were not resubmitted, and return the inserted and deleted pairs as RelationChange values. All
 * four use a base timeout of at least 120 derived from batch size, multiplied by 20 for the
 * command timeout.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

using CommandType = System.Data.CommandType;

namespace Evvitor.Plugin.DatabaseStorage
{
	public sealed partial class SqlServerStorageProvider : DbStorageProvider
	{
		/// <summary>
		/// Upserts entity rows. The TARGET CTE narrows evvitor.Entity to this tenant's rows whose
		/// keys appear in the batch, so the MERGE compares only against those. There is no delete
		/// branch, so entities absent from the batch stay as they are. On a match every non-key
		/// column is overwritten, including with nulls from the input.
		/// </summary>
		private void SetEntitiesEntities(IEnumerable<DbEntity> entities,
			DbStorage storage, string tenant)
		{
			const string entSql = @"
                    set nocount on;

                    select * into #entities from @entities

                    ;with TARGET as (select e.* from evvitor.Entity e inner join #entities x with (nolock) on e.Tenant = @tenant and e.EntityKey = x.EntityKey)
                    merge into TARGET as entity
                    using (select @tenant, EntityKey, OriginApp, OriginKey, [Type], EntityType, [Kind], ItemKey, DiagramKey, ReleaseVersionKey from #entities) as input (Tenant, EntityKey, OriginApp, OriginKey, [Type], EntityType, [Kind], ItemKey, DiagramKey, ReleaseVersionKey)
                    on (entity.Tenant = input.Tenant and entity.EntityKey = input.EntityKey)
                    when matched then
                        update
                        set
                            OriginApp = input.OriginApp,
                            OriginKey = input.OriginKey,
                            [Type] = input.[Type],
                            EntityType = input.EntityType,
                            [Kind] = input.[Kind],
                            ItemKey = input.ItemKey,
                            DiagramKey = input.DiagramKey,
                            ReleaseVersionKey = input.ReleaseVersionKey
                    when not matched then
                        insert (Tenant, EntityKey, OriginApp, OriginKey, [Type], EntityType, [Kind], ItemKey, DiagramKey, ReleaseVersionKey)
                        values (input.Tenant, input.EntityKey, input.OriginApp, input.OriginKey, input.[Type], input.EntityType, input.[Kind], input.ItemKey, input.DiagramKey, input.ReleaseVersionKey);

                    set nocount off;";
			using(var c = new SqlCommand(entSql))
			{
				c.CommandType = CommandType.Text;
				AddClassParameter(c, "@tenant", tenant);
				AddStructuredParameter(c, "@entities", new EntityListMapper(entities));

				// The base value grows with batch size and has a floor of 120. For example, 600
				// entities give 200, and 90 entities give 30, so 120 is used. Count() walks the
				// whole sequence.
				var timeout = Math.Max(entities.Count() / 3, 120);

				// With a base of 200 this comes to 4000 seconds.
				c.CommandTimeout = timeout * 20; // SQL-timeout should be very long: we are updating a lot of rows
				// The same base is passed here scaled by 1000 instead of 20, for example 200000
				// for a base of 200.
				ExecuteNonQuery(storage, c, timeout * 1000); // but should break before the database connection is lost due to timeout 
			}
		}

		/// <summary>
		/// Upserts file rows the same way as entities. On a match, Data is replaced only when the
		/// input carries non-null Data, so a batch can change name, type or MIME type without
		/// resending the content.
		/// </summary>
		private void SetEntitiesFiles(IEnumerable<DbFile> files, DbStorage storage, string tenant)
		{
			const string fileSql =
				@"
                    set nocount on;

                    select * into #files from @files

                    ;with TARGET as (select e.* from evvitor.[File] e inner join #files x with (nolock) on e.Tenant = @tenant and e.EntityKey = x.EntityKey)
                    merge into TARGET as entity
                    using (select EntityKey, Name, [Type], Extension, MimeType, [Data], @tenant from #files with (nolock)) as input
                        (EntityKey, Name, [Type], Extension, MimeType, Data, Tenant)
                    on (entity.Tenant = input.Tenant and entity.EntityKey = input.EntityKey)
                    when matched then
                        update
                        set
                            Name = input.Name,
                            [Type] = input.[Type],
                            Extension = input.Extension,
                            MimeType = input.MimeType,
                            Data = case
                                when input.Data is not null then input.Data
                                else entity.Data
                            end
                    when not matched then
                        insert (      EntityKey,       Name,       [Type],       Extension,       MimeType,       Data,       Tenant)
                        values (input.EntityKey, input.Name, input.[Type], input.Extension, input.MimeType, input.Data, input.Tenant);

                    set nocount off;";
			using(var c = new SqlCommand(fileSql))
			{
				c.CommandType = CommandType.Text;
				AddClassParameter(c, "@tenant", tenant);
				AddStructuredParameter(c, "@files", new FileListMapper(files));
				// The base value is the sum of f.Length divided by one million, with a floor of
				// 120. For example, lengths totalling 500,000,000 give 500, and any total under
				// 121,000,000 gives 120.
				var timeout = (int)Math.Max(files.Sum(f => f.Length) / 1000000, 120); 
				c.CommandTimeout = timeout * 20; // SQL-timeout should be very long: we are updating a lot of rows
				ExecuteNonQuery(storage, c, timeout * 1000); // but should break before the database connection is lost due to timeout 
			}
		}

		/// <summary>
		/// Rewrites the stored ItemRelation rows that touch the given items, so each item's
		/// incoming and outgoing relations match the in-memory storage. Returns one RelationChange
		/// per inserted or deleted relation that can be resolved to a source, a connection and a
		/// target.
		/// </summary>
		private IEnumerable<RelationChange> SetEntitiesItemRelations(IEnumerable<DbItem> items, DbStorage storage, IEnumerable<DbEntityAndChangeTypes> entities, string tenant)
		{
			// An empty item list returns before any database call, whatever the entities argument
			// holds.
			if (items.IsEmpty())
			{
				return Enumerable.Empty<RelationChange>();
			}
			// The first MERGE takes the stored relations whose target is a submitted item and
			// makes them equal to the submitted ones: missing rows are inserted and unlisted rows
			// are deleted. The second MERGE does the same for relations whose source is a
			// submitted item. A relation between two submitted items is inserted by the first
			// MERGE and then matches in the second, so it is logged once. In each output row,
			// isnull takes the key from the input for inserts and from deleted for deletes.
			const string itemRelSql = @"
                    set nocount on;

                    select * into #entities from @entities
                    create nonclustered index IxTmpEntities
                        on #entities ([EntityType])
                        include ([EntityKey])
                    select * into #itemRelations from @itemRelations

                    create table #changedItemRelations
                    (
                        [SourceKey]     uniqueidentifier,
                        [ConnectionKey] uniqueidentifier,
                        [TargetKey]     uniqueidentifier,
                        [Action]        nvarchar(50)        collate database_default
                    );

                    --source items
                    with TARGET as
                    (select i.*
                        from evvitor.ItemRelation i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.TargetKey = e.EntityKey and e.EntityType = 'IItem'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, TargetKey, SourceKey from #itemRelations r with (nolock) inner join #entities e with (nolock) on r.TargetKey = e.EntityKey and e.EntityType = 'IItem') as s
                    on (t.Tenant = s.Tenant and t.SourceKey = s.SourceKey and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant, SourceKey, TargetKey) values (s.Tenant, s.SourceKey, s.TargetKey)
                    when not matched by source
                        then delete
                    output isnull(s.SourceKey, deleted.SourceKey), null, isnull(s.TargetKey, deleted.TargetKey), $action into #changedItemRelations;

                    --target items
                    with TARGET as
                    (select i.*
                        from evvitor.ItemRelation i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.SourceKey = e.EntityKey and e.EntityType = 'IItem'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, SourceKey, TargetKey from #itemRelations r with (nolock) inner join #entities e with (nolock) on r.SourceKey = e.EntityKey and e.EntityType = 'IItem') as s
                    on (t.Tenant = s.Tenant and t.SourceKey = s.SourceKey and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant, SourceKey, TargetKey) values (s.Tenant, s.SourceKey, s.TargetKey)
                    when not matched by source
                        then delete
                    output isnull(s.SourceKey, deleted.SourceKey), null, isnull(s.TargetKey, deleted.TargetKey), $action into #changedItemRelations;

                    -- Set ConnectionKey
                    update cir
                        set ConnectionKey = isnull(se.EntityKey, te.EntityKey)
                    from #changedItemRelations cir
                        left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = cir.SourceKey and se.Kind = 1
                        left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = cir.TargetKey and te.Kind = 1
                    -- Update source/target
                    update cir
                        set SourceKey = e.EntityKey
                    from #changedItemRelations cir
                        join evvitor.ItemRelation ir with (nolock) on ir.Tenant = @tenant and ir.TargetKey = cir.SourceKey and cir.[Action] = 'Insert'
                        join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.EntityKey = ir.SourceKey and e.Kind <> 1
                    update cir
                        set TargetKey = e.EntityKey
                    from #changedItemRelations cir
                        join evvitor.ItemRelation ir with (nolock) on ir.Tenant = @tenant and ir.SourceKey = cir.TargetKey and cir.[Action] = 'Insert'
                        join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.EntityKey = ir.TargetKey and e.Kind <> 1;

                    select * from #changedItemRelations
                        where SourceKey is not null and ConnectionKey is not null and TargetKey is not null;

                    set nocount off;";
			// The SQL after the MERGEs rewrites each logged pair. If the source entity has Kind 1,
			// or failing that the target does, that entity becomes ConnectionKey. This has to
			// happen before the rewrites, because they replace the Kind 1 key. For example,
			// inserting C->B where C has Kind 1 and A->C exists gives ConnectionKey C, and then
			// SourceKey becomes A, yielding (A, C, B). Only rows whose Action equals 'Insert'
			// under the column collation are rewritten. Rows with no Kind 1 end are dropped by the
			// final filter.
			using(var c = new SqlCommand(itemRelSql))
			{
				c.CommandType = CommandType.Text;
				AddClassParameter(c, "@tenant", tenant);
				// Only the items go into @entities, so the joins on #entities in the SQL cover
				// just these items.
				AddStructuredParameter(c, "@entities", new EntityListMapper(items));
				// Each tuple is (source, target): outgoing relations as (item, target) and
				// incoming ones as (source, item). Transient keys are skipped. Union removes the
				// duplicate that appears when a relation joins two submitted items.
				AddStructuredParameter(c, "@itemRelations",
					new ItemRelationListMapper(items
					   .SelectMany(i =>
						   storage.ItemRelations.GetTargets(i.EntityKey)
							   .Where(k => !storage.IsTransientEntityKey(k))
							   .Select(t => Tuple.Create(i.EntityKey, t))
						   .Union(storage.ItemRelations.GetSources(i.EntityKey)
							   .Where(k => !storage.IsTransientEntityKey(k))
							   .Select(t => Tuple.Create(t, i.EntityKey)))
						   )));

				// The timeout counts the entities argument, not the items sent to the database.
				var timeout = Math.Max(entities.Count() / 3, 120); 

				c.CommandTimeout = timeout * 20; // SQL-timeout should be very long: we are updating a lot of rows
				// The final WHERE excludes rows with a null key, so GetGuid gets a value for all
				// three key columns. Action holds the MERGE $action text.
				return ExecuteReader(storage, c, r => new RelationChange
				{
					SourceKey = r.GetGuid(0),
					ConnectionKey = r.GetGuid(1),
					TargetKey = r.GetGuid(2),
					Action = r.GetString(3)
				});
			}
		}

		/// <summary>
		/// Rewrites the stored diagram-item links for the diagrams and items in the batch, using
		/// the same replace-by-MERGE approach as the item relations. Returns changes with SourceKey
		/// as the item, TargetKey as the diagram and no ConnectionKey.
		/// </summary>
		private IEnumerable<RelationChange> SetEntitiesLinks(IEnumerable<DbEntity> entities, DbStorage storage, string tenant)
		{
			var dia = entities.OfType<DbDiagram>();
			var items = entities.OfType<DbItem>();
			// Entities other than diagrams and items are dropped. The result is materialised so
			// that the emptiness check, the mapper and Count() all see the same list.
			entities = dia.Cast<DbEntity>().Union(items).ToList();
			if (entities.IsEmpty())
			{
				return Enumerable.Empty<RelationChange>();
			}
			// The first MERGE replaces the links of each submitted diagram, and the second
			// replaces those of each submitted item. A link between a diagram and an item that are
			// both submitted is inserted by the first MERGE and matches in the second, so it is
			// logged once.
			const string linkSql = @"
                    set nocount on;

                    select * into #entities from @entities
                    create nonclustered index IxTmpEntities
                        on #entities ([EntityType])
                        include ([EntityKey])
                    select * into #links from @links

                    create table #changedLinkRelations
                    (
                        [SourceKey]     uniqueidentifier,
                        [ConnectionKey] uniqueidentifier,
                        [TargetKey]     uniqueidentifier,
                        [Action]        nvarchar(50)        collate database_default
                    );

                    --linked items
                    with TARGET as
                    (select i.*
                        from evvitor.Link i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.DiagramKey = e.EntityKey and e.EntityType = 'IDiagram'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, l.DiagramKey, l.ItemKey from #links l with (nolock) inner join #entities e with (nolock) on l.DiagramKey = e.EntityKey and e.EntityType = 'IDiagram') as s
                    on (t.Tenant = s.Tenant and t.ItemKey = s.ItemKey and t.DiagramKey = s.DiagramKey)
                    when not matched by target
                        then insert (Tenant, ItemKey, DiagramKey) values (s.Tenant, s.ItemKey, s.DiagramKey)
                    when not matched by source
                        then delete
                    output isnull(s.ItemKey, deleted.ItemKey) as SourceKey, null as ConnectionKey, isnull(s.DiagramKey, deleted.DiagramKey) as TargetKey, $action as Action into #changedLinkRelations;

                    --linked diagrams
                    with TARGET as
                    (select i.*
                        from evvitor.Link i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.ItemKey = e.EntityKey and e.EntityType = 'IItem'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, l.ItemKey, l.DiagramKey from #links l with (nolock) inner join #entities e with (nolock) on l.ItemKey = e.EntityKey and e.EntityType = 'IItem') as s
                    on (t.Tenant = s.Tenant and t.ItemKey = s.ItemKey and t.DiagramKey = s.DiagramKey)
                    when not matched by target
                        then insert (Tenant, ItemKey, DiagramKey) values (s.Tenant, s.ItemKey, s.DiagramKey)
                    when not matched by source
                        then delete
                    output isnull(s.ItemKey, deleted.ItemKey) as SourceKey, null as ConnectionKey, isnull(s.DiagramKey, deleted.DiagramKey) as TargetKey, $action as Action into #changedLinkRelations;

                    select * from #changedLinkRelations
                        where SourceKey is not null and TargetKey is not null;

                    set nocount off;";
			using(var c = new SqlCommand(linkSql))
			{
				c.CommandType = CommandType.Text;
				AddClassParameter(c, "@tenant", tenant);
				AddStructuredParameter(c, "@entities", new EntityListMapper(entities));
				// Both halves produce (diagram, item) tuples, so Union removes the duplicate that
				// appears when a linked diagram and item are both in the batch.
				AddStructuredParameter(c, "@links",
					new LinkListMapper(dia
							.SelectMany(d =>
							   storage.Links.GetLinkedItems(d.EntityKey)
								   .Where(k => !storage.IsTransientEntityKey(k))
								   .Select(t => Tuple.Create(d.EntityKey, t))
							   )
						.Union(items.SelectMany(i =>
								storage.Links.GetLinkedDiagrams(i.EntityKey)
									.Where(k => !storage.IsTransientEntityKey(k))
									.Select(d => Tuple.Create(d, i.EntityKey))))
						));


				// Here the count covers only diagrams and items, because entities was reassigned
				// above.
				var timeout = Math.Max(entities.Count() / 3, 120); 

				c.CommandTimeout = timeout * 20; // SQL-timeout should be very long: we are updating a lot of rows
				// ConnectionKey is not read because this SQL always outputs null for it, and
				// GetGuid would throw on a null column.
				return ExecuteReader(storage, c, r => new RelationChange
				{
					SourceKey = r.GetGuid(0),
					TargetKey = r.GetGuid(2),
					Action = r.GetString(3)
				});
			}
		}

	}
}
