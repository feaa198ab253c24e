/*
 * Writes user and group membership changes and the derived reference rows to SQL Server for one
 * tenant. Each method sends in-memory collections as table-valued parameters, copies them into
 * temp tables and runs a batch of MERGE statements. SetEntitiesMemberships makes the stored
 * membership rows of each given user or group match the storage's membership data. It returns the
 * inserted and deleted pairs as RelationChange values, with the group as source and the user as
 * target. SetEntitiesReferences takes such change lists along with item, shape and link changes
 * and keeps the Reference table in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Only users and groups are handled; the membership lists in storage are the desired state
        /// and the database is changed to match. For example, if the database has user U in G1 and
        /// G2 but storage says G2 and G3, the batch inserts (U,G3) and deletes (U,G1), and returns
        /// two changes, each with source = the group key and target = U.
        /// </summary>
        private IEnumerable<RelationChange> SetEntitiesMemberships(IEnumerable<DbEntity> entities, DbStorage storage, string tenant)
        {
            var groups = entities.OfType<DbUserGroup>();
            var users = entities.OfType<DbUser>();
            // Union drops an entity that appears twice, and ToList fixes the sequence so that the
            // emptiness check, the parameter mapper and the timeout count all see the same items.
            entities = groups.Cast<DbEntity>().Union(users).ToList();

            // With no users or groups nothing is sent to the server and an empty change list is
            // returned.
            if (entities.IsEmpty())
                return Enumerable.Empty<RelationChange>();

            // The two MERGE statements limit their TARGET to the membership rows of the passed
            // users, then of the passed groups. "Not matched by source" therefore deletes only
            // rows for those entities: a passed user with no groups in storage loses all stored
            // memberships, and other users are left alone. The second MERGE runs after the first.
            // A pair already inserted for a user therefore matches when its group is also passed
            // and is not inserted again. Rows with a null key are filtered out of the final
            // select.
            using (var command = new SqlCommand(@"
                    set nocount on;

                    select * into #entities from @entities
                    create nonclustered index IxTmpEntities
                        on #entities ([EntityType])
                        include ([EntityKey])
                    select * into #memberships from @memberships

                    create table #changedMembershipRelations
                    (
                        [SourceKey]     uniqueidentifier,
                        [ConnectionKey] uniqueidentifier,
                        [TargetKey]     uniqueidentifier,
                        [Action]        nvarchar(50)        collate database_default
                    );

                    --user groups of users
                    with TARGET as
                    (select i.*
                        from evvitor.Membership i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.UserKey = e.EntityKey and e.EntityType = 'IUser'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, UserKey, UserGroupKey from #memberships m with (nolock) inner join #entities e with (nolock) on m.UserKey = e.EntityKey and e.EntityType = 'IUser') as s
                    on (t.Tenant = s.Tenant and t.UserKey = s.UserKey and t.UserGroupKey = s.UserGroupKey)
                    when not matched by target
                        then insert (Tenant, UserKey, UserGroupKey) values (s.Tenant, s.UserKey, s.UserGroupKey)
                    when not matched by source
                        then delete
                    output isnull(s.UserGroupKey, deleted.UserGroupKey) as SourceKey, null as ConnectionKey, isnull(s.UserKey, deleted.UserKey) as TargetKey, $action as Action into #changedMembershipRelations;

                    --users of user groups
                    with TARGET as
                    (select i.*
                        from evvitor.Membership i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.UserGroupKey = e.EntityKey and e.EntityType = 'IUserGroup'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, UserGroupKey, UserKey from #memberships m with (nolock) inner join #entities e with (nolock) on m.UserGroupKey = e.EntityKey and e.EntityType = 'IUserGroup') as s
                    on (t.Tenant = s.Tenant and t.UserKey = s.UserKey and t.UserGroupKey = s.UserGroupKey)
                    when not matched by target
                        then insert (Tenant, UserKey, UserGroupKey) values (s.Tenant, s.UserKey, s.UserGroupKey)
                    when not matched by source
                        then delete
                    output isnull(s.UserGroupKey, deleted.UserGroupKey) as SourceKey, null as ConnectionKey, isnull(s.UserKey, deleted.UserKey) as TargetKey, $action as Action into #changedMembershipRelations;

                    select * from #changedMembershipRelations
                        where SourceKey is not null and TargetKey is not null;

                    set nocount off;"))
            {
                // The SQL is a plain multi-statement batch, not a stored procedure name.
                command.CommandType = CommandType.Text;

                // The tenant scopes every read and write in the batch, including the rows being
                // inserted.
                AddClassParameter(command, "@tenant", tenant);
                // The entity list gives #entities, whose EntityType column decides which of the
                // two MERGEs handles each key.
                AddStructuredParameter(command, "@entities", new EntityListMapper(entities));
                // Each pair is built as (user key, group key), both from a user's groups and from
                // a group's users. Tuple equality is structural, so Union removes a pair reached
                // from both sides. Keys that storage calls transient are left out, so they are
                // never written as memberships and never keep a stored row alive.
                AddStructuredParameter(command,
                    "@memberships",
                    new MembershipListMapper(
                        users.SelectMany(
                            u => storage.Memberships.GetUserGroups(u.EntityKey)
                                .Where(k => !storage.IsTransientEntityKey(k))
                                .Select(g => Tuple.Create(u.EntityKey, g)))
                            .Union(groups.SelectMany(
                                g => storage.Memberships.GetUsers(g.EntityKey)
                                    .Where(k => !storage.IsTransientEntityKey(k))
                                    .Select(u => Tuple.Create(u, g.EntityKey))))));
                // The timeout grows with the batch size but has a floor: 90 entities give max(30,
                // 120) = 120, and 600 entities give max(200, 120) = 200.
                var timeoutSeconds = Math.Max(entities.Count() / 3, 120);
                // CommandTimeout is in seconds, so 120 becomes 2400 seconds and 200 becomes 4000
                // seconds.
                command.CommandTimeout = timeoutSeconds * 20; //worst case: all!

                // The reader uses columns 0, 2 and 3 (SourceKey, TargetKey, Action) and skips
                // ConnectionKey, which the batch always sets to null. Action holds the MERGE
                // $action text of each row.
                return ExecuteReader(storage, command, r => new RelationChange { SourceKey = r.GetGuid(0), TargetKey = r.GetGuid(2), Action = r.GetString(3) });
            }
        }

        /// <summary>
        /// Runs one batch with six MERGEs on evvitor.Reference, in this order: attribute references
        /// from split origin keys, references from XML link values, item relations, shape
        /// relations, links and memberships. Each attribute MERGE changes only references whose
        /// source is an entity with changed attributes. The four relation MERGEs apply each change
        /// by its Action instead of replacing whole sets. Nothing is returned.
        /// </summary>
        private void SetEntitiesReferences(IEnumerable<DbEntity> entities,
            IEnumerable<DbEntity> attributeChangedEntities,
            IEnumerable<RelationChange> changedItemRelations,
            IEnumerable<RelationChange> changedShapeRelations,
            IEnumerable<RelationChange> changedLinkRelations,
            IEnumerable<RelationChange> changedMembershipRelations,
            IEnumerable<SplitReferencedOriginKey> splitReferencedOriginKeys,
            DbStorage storage,
            string tenant)
        {
            // In the first MERGE, a source row needs the split key's LCID to be 127, a non-null
            // value, an attribute type listed in ReferenceTypes, and source and target entities
            // that exist for the tenant. In the second, each value is converted with try_convert,
            // so a value that is not valid XML becomes NULL and yields no Link nodes. Each Link
            // whose FileProtocolKey is "storage" in any case is looked up by its Locator against
            // Entity.OriginKey. In both attribute MERGEs, stored references of these sources that
            // the new values no longer produce are deleted. The item and shape MERGEs match on
            // ConnectionKey plus either the source or the target key, insert only 'Insert' actions
            // with no match, and delete matched rows only for 'Delete' actions. The link and
            // membership MERGEs match on the fixed ConnectionType and both keys. Type columns come
            // from left joins, so an unknown key still passes through, with null types.
            using (var command = new SqlCommand(@"
                    set nocount on;

                    select * into #entities from @entities
                    create nonclustered index IxTmpEntities
                        on #entities ([EntityType])
                        include ([EntityKey])
                    select * into #attributeChangedEntities from @attributeChangedEntities
                    select * into #attributes from @attributes
                    select * into #changedItemRelations from @changedItemRelations
                    select * into #changedShapeRelations from @changedShapeRelations
                    select * into #changedLinkRelations from @changedLinkRelations
                    select * into #changedMembershipRelations from @changedMembershipRelations
                    select * into #splitReferencedOriginKeys from @splitReferencedOriginKeys

                    --references - linked entities
                    ;with TARGET as
                        (select r.* from evvitor.[Reference] r inner join #attributeChangedEntities e with (nolock) on r.Tenant = @tenant and r.SourceKey = e.Value and r.ConnectionStorableType = 'IAttribute' inner join evvitor.ReferenceTypes t with (nolock) on t.Tenant = @tenant and r.ConnectionType = t.AttributeType)
                    merge into TARGET as t
                    using (select @tenant as Tenant, a.EntityKey as EntityKey, es.EntityType as SourceStorableType, es.Type as SourceType, a.[Type] as AttributeType, a.TargetKey, et.EntityType as TargetStorableType, et.[Type] as TargetType
                        from #splitReferencedOriginKeys a with (nolock)
                            inner join evvitor.Entity es with (nolock) on es.Tenant = @tenant and es.EntityKey = a.EntityKey and a.LCID = 127
                            inner join evvitor.ReferenceTypes rt with (nolock) on rt.Tenant = @tenant and rt.AttributeType = a.[Type] and a.[Value] is not null
                            inner join evvitor.Entity et with (nolock) on et.Tenant = @tenant and a.TargetKey = et.EntityKey
                        where a.Value is not null) as s
                    on (t.Tenant = s.Tenant and t.SourceKey = s.EntityKey and t.ConnectionType = s.AttributeType and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant, SourceKey, SourceStorableType, SourceType, ConnectionType, ConnectionStorableType, TargetType, TargetStorableType, TargetKey)
                        values (s.Tenant, s.EntityKey, s.SourceStorableType, s.SourceType, s.AttributeType, 'IAttribute', TargetType, s.TargetStorableType, s.TargetKey)
                    when not matched by source and t.Tenant = @tenant
                        then delete;

                    --references - linksvalue attributes
                    with TARGET as
                        (select r.* from evvitor.[Reference] r inner join #attributeChangedEntities e with (nolock) on r.Tenant = @tenant and r.SourceKey = e.Value and r.ConnectionStorableType = 'IAttribute' inner join evvitor.LinksValueAttribute t with (nolock) on t.Tenant = @tenant and r.ConnectionType = t.AttributeType)
                    merge into TARGET as t
                    using (select v.EntityKey as SourceKey, v.[Type] as SourceType, v.EntityType as SourceStorableType, v.AttributeType as ConnectionType, l.EntityKey as TargetKey, l.[Type] as TargetType, l.EntityType as TargetStorableType
                            from (
                                select e.EntityKey, e.[Type], e.EntityType, a.[Type] as AttributeType, try_convert(xml, a.Value) as XmlValue
                                from #entities e with (nolock)
                                    inner join #attributeChangedEntities ace on e.EntityKey = ace.Value
                                    inner join #attributes a with (nolock) on e.EntityKey = a.EntityKey and a.LCID = 127
                                    inner join evvitor.LinksValueAttribute lv with (nolock) on lv.Tenant = @tenant and lv.AttributeType = a.[Type] and a.[Value] is not null
                                where a.Value is not null
                            ) v
                            cross apply v.XmlValue.nodes('ArrayOfLink/Link[lower-case(@FileProtocolKey)=""storage""]') as X(Item)
                            join evvitor.Entity l with (nolock) on l.Tenant = @tenant and l.OriginKey = Item.value('@Locator[1]', 'nvarchar(255)')) as s
                    on (t.Tenant = @tenant and t.SourceKey = s.SourceKey and t.ConnectionType = s.ConnectionType and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant,  SourceKey,   SourceType,   SourceStorableType,   ConnectionType,   ConnectionStorableType, TargetKey,   TargetType,   TargetStorableType)
                            values  (@tenant, s.SourceKey, s.SourceType, s.SourceStorableType, s.ConnectionType, 'IAttribute',           s.TargetKey, s.TargetType, s.TargetStorableType)
                    when not matched by source and t.Tenant = @tenant
                        then delete;

                    -- Update Item Relations in References
                    with TARGET as (select * from evvitor.[Reference] where Tenant = @tenant and ConnectionStorableType = 'IItem')
                    merge into TARGET as t
                    using (select distinct @tenant as Tenant, [SourceKey], se.Type as [SourceType], se.EntityType as [SourceStorableType], ce.Type as [ConnectionType], ce.EntityType as [ConnectionStorableType], [ConnectionKey], te.Type as [TargetType], te.EntityType as [TargetStorableType], [TargetKey], [Action]
                        from #changedItemRelations cir with (nolock)
                            left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = cir.SourceKey
                            left outer join evvitor.Entity ce with (nolock) on ce.Tenant = @tenant and ce.EntityKey = cir.ConnectionKey
                            left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = cir.TargetKey) as s
                    on(t.Tenant = s.Tenant and t.ConnectionKey = s.ConnectionKey and (s.[SourceKey] = t.[SourceKey] or s.[TargetKey] = t.[TargetKey]))
                    when not matched by target and s.[Action] = 'Insert'
                        then insert (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, ConnectionStorableType, ConnectionKey, TargetType, TargetStorableType, TargetKey)
                            values  (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, ConnectionStorableType, ConnectionKey, TargetType, TargetStorableType, TargetKey)
                    when matched and s.[Action] = 'Delete'
                        then delete;

                    -- Update Shape Relations in References
                    with TARGET as (select * from evvitor.[Reference] where Tenant = @tenant and ConnectionStorableType = 'IShape')
                    merge into TARGET as t
                    using (select distinct @tenant as Tenant, [SourceKey], se.Type as [SourceType], se.EntityType as [SourceStorableType], ce.Type as [ConnectionType], ce.EntityType as [ConnectionStorableType], [ConnectionKey], te.Type as [TargetType], te.EntityType as [TargetStorableType], [TargetKey], [Action]
                        from #changedShapeRelations csr with (nolock)
                            left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = csr.SourceKey
                            left outer join evvitor.Entity ce with (nolock) on ce.Tenant = @tenant and ce.EntityKey = csr.ConnectionKey
                            left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = csr.TargetKey) as s
                    on(t.Tenant = s.Tenant and t.ConnectionKey = s.ConnectionKey and (s.[SourceKey] = t.[SourceKey] or s.[TargetKey] = t.[TargetKey]))
                    when not matched by target and s.[Action] = 'Insert'
                        then insert (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, ConnectionStorableType, ConnectionKey, TargetType, TargetStorableType, TargetKey)
                            values  (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, ConnectionStorableType, ConnectionKey, TargetType, TargetStorableType, TargetKey)
                    when matched and s.[Action] = 'Delete'
                        then delete;

                    -- Update Links in References
                        with TARGET as (select * from evvitor.[Reference] where Tenant = @tenant and ConnectionType = 'Link')
                    merge into TARGET as t
                    using (select distinct @tenant as Tenant, [SourceKey], se.Type as [SourceType], se.EntityType as [SourceStorableType],
                        'Link' as [ConnectionType], te.Type as [TargetType], te.EntityType as [TargetStorableType], [TargetKey], [Action]
                        from #changedLinkRelations clr with (nolock)
                            left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = clr.SourceKey
                            left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = clr.TargetKey) as s
                    on(t.Tenant = s.Tenant and t.ConnectionType = s.ConnectionType and s.[SourceKey] = t.[SourceKey] and s.[TargetKey] = t.[TargetKey])
                    when not matched by target and s.[Action] = 'Insert'
                        then insert (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, TargetType, TargetStorableType, TargetKey)
                            values  (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, TargetType, TargetStorableType, TargetKey)
                    when matched and s.[Action] = 'Delete'
                        then delete;

                    -- Update Membership Relations in References
                        with TARGET as (select * from evvitor.[Reference] where Tenant = @tenant and ConnectionType = 'Membership')
                    merge into TARGET as t
                    using (select distinct @tenant as Tenant, [SourceKey], se.Type as [SourceType], se.EntityType as [SourceStorableType],
                        'Membership' as [ConnectionType], te.Type as [TargetType], te.EntityType as [TargetStorableType], [TargetKey], [Action]
                        from #changedMembershipRelations cmr with (nolock)
                            left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = cmr.SourceKey
                            left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = cmr.TargetKey) as s
                    on(t.Tenant = s.Tenant and t.ConnectionType = s.ConnectionType and s.[SourceKey] = t.[SourceKey] and s.[TargetKey] = t.[TargetKey])
                    when not matched by target and s.[Action] = 'Insert'
                        then insert (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, TargetType, TargetStorableType, TargetKey)
                            values  (Tenant, SourceKey, SourceType, SourceStorableType, ConnectionType, TargetType, TargetStorableType, TargetKey)
                    when matched and s.[Action] = 'Delete'
                        then delete;

                    set nocount off;"))
            {
                // As above, the text is an ad-hoc batch.
                command.CommandType = CommandType.Text;

                AddClassParameter(command, "@tenant", tenant);
                // The full entity list supplies the key, type and storable type of each source
                // entity for the XML link MERGE.
                AddStructuredParameter(command, "@entities", new EntityListMapper(entities));
                // Only the keys are sent. The batch reads them as the Value column of
                // #attributeChangedEntities to limit both attribute MERGEs to these sources.
                AddStructuredParameter(command, "@attributeChangedEntities", new GuidsMapper(attributeChangedEntities.Select(x => x.EntityKey)));
                // The cast to object makes the null test a reference comparison, bypassing any ==
                // overload on the value's type. Attributes with no value would be dropped by the
                // SQL filters anyway.
                AddStructuredParameter(command, "@attributes", new AttributeListMapper(attributeChangedEntities.SelectMany(e => e.Attributes).Where(a => (object)a.Value != null)));
                // Item changes are matched on ConnectionKey, so each needs one to be inserted or
                // deleted.
                AddStructuredParameter(command, "@changedItemRelations", new RelationChangeListMapper(changedItemRelations));
                // Shape changes follow the same rules as item changes, scoped to references whose
                // ConnectionStorableType is 'IShape'.
                AddStructuredParameter(command, "@changedShapeRelations", new RelationChangeListMapper(changedShapeRelations));
                // Link changes carry no connection entity; the batch stores them with
                // ConnectionType 'Link'.
                AddStructuredParameter(command, "@changedLinkRelations", new RelationChangeListMapper(changedLinkRelations));
                // Membership changes, like those SetEntitiesMemberships returns, become
                // 'Membership' references, with the group as source and the user as target.
                AddStructuredParameter(command, "@changedMembershipRelations", new RelationChangeListMapper(changedMembershipRelations));
                // These rows are the only input to the first MERGE, which rebuilds the references
                // of attribute-changed sources from their attribute type and target key.
                AddStructuredParameter(command, "@splitReferencedOriginKeys", new SplitReferencedOriginKeyListMapper(splitReferencedOriginKeys));

                // Same sizing as for memberships: a third of the entity count in seconds, at least
                // 120.
                var timeoutSeconds = Math.Max(entities.Count() / 3, 120);
                // 120 becomes a CommandTimeout of 2400 seconds.
                command.CommandTimeout = timeoutSeconds * 20; //worst case: all!

                // The helper also receives timeoutSeconds times 1000, which is 120000 for 90
                // entities.
                ExecuteNonQuery(storage, command, timeoutSeconds * 1000);
            }
        }
    }
}
