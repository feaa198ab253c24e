/*
 * Loads, for a batch of item, shape, user-group or user keys within one tenant, the related
 * entities stored in SQL Server and records those relations in the given DbStorage. Each of the
 * four methods sends one SQL script that copies the keys from a table-valued parameter into a
 * keyed temporary table and joins it against a relation table, returning one result set per kind
 * of relation. ExecuteReader passes each result set with its index to a switch, and
 * SelectEntitiesReadRelated turns each row into a key pair handed to a callback. The callback adds
 * the pair to a DbStorage relation collection and, for items and shapes, records the related
 * entity's type. The result and additionalEntitiesDict dictionaries are handed to
 * SelectEntitiesReadRelated for every result set.
 */
namespace Evvitor.Plugin.DatabaseStorage
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Evvitor.Base.Framework.ComponentModel;
    using Evvitor.Base.Framework.FrameworkServices.Plugins;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
    using Evvitor.Plugin.DatabaseStorage.StorableTypes;
    using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Reads four kinds of neighbours of the given items in one round trip: items they point
        /// to, items pointing at them, diagrams linked to them and shapes belonging to them. Each
        /// row adds a key pair to a DbStorage collection.
        /// </summary>
        private void SelectEntitiesForItems(IEnumerable<Guid> itemEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result, Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict, string tenant)
        {
            // An empty batch returns before any command is built, so no database call is made and
            // result and additionalEntitiesDict stay untouched.
            if (itemEntityKeys.IsEmpty())
            {
                return;
            }

            // The keys go into a temporary table with a clustered primary key so that every join
            // below can seek on it. A repeated key reaching the table parameter would violate that
            // primary key and fail the insert. The four selects produce result sets 0 to 3 in this
            // order. Each joins Entity again to keep only rows whose related entity has the
            // expected EntityType, and to fetch its Type.
            var select = $@"
                --SelectEntitiesForItems
                set nocount on;

                create table #itemEntityKeys  ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #itemEntityKeys
                    select Value from @itemEntityKeys;

                --target items
                select
                    ek.Value as EntityKey,
                    e.TargetKey,
                    i.[Type] as TargetType
                from
                    #itemEntityKeys ek
                    inner join evvitor.ItemRelation e with (nolock) on e.Tenant = @tenant and e.SourceKey = ek.Value
                    inner join evvitor.Entity i with (nolock) on i.Tenant = @tenant and i.EntityKey = e.TargetKey and i.EntityType = 'IItem'

                --source items
                select
                    ek.Value as EntityKey,
                    e.SourceKey,
                    i.[Type] as SourceType
                from
                    #itemEntityKeys ek
                    inner join evvitor.ItemRelation e with (nolock) on e.Tenant = @tenant and e.TargetKey = ek.Value
                    inner join evvitor.Entity i with (nolock) on i.Tenant = @tenant and i.EntityKey = e.SourceKey and i.EntityType = 'IItem'

                --linked diagrams
                select
                    ek.Value as EntityKey,
                    e.DiagramKey,
                    d.[Type] as DiagramType
                from
                    #itemEntityKeys ek
                    inner join evvitor.Link e with (nolock) on e.Tenant = @tenant and e.ItemKey = ek.Value
                    inner join evvitor.Entity d with (nolock) on d.Tenant = @tenant and d.EntityKey = e.DiagramKey and d.EntityType = 'IDiagram'

                --item shapes
                select
                    ek.Value as EntityKey,
                    e.EntityKey as ShapeKey,
                    e.[Type] as ShapeType
                from
                    #itemEntityKeys ek
                    inner join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.ItemKey = ek.Value and e.EntityType = 'IShape'

                set nocount off;
            ";
            using (var command = new System.Data.SqlClient.SqlCommand(select))
            {
                command.CommandType = CommandType.Text;
                // CommandTimeout is in seconds, so a null timeout means 600 seconds, or ten
                // minutes. A passed value of 0 means no limit for SqlCommand.
                command.CommandTimeout = timeout ?? 600;
                // The whole key batch travels as one structured parameter rather than as one
                // parameter per key, which keeps the SQL text the same whatever the batch size.
                this.AddStructuredParameter(command, "@itemEntityKeys", new GuidsMapper(itemEntityKeys));
                this.AddClassParameter(command, "@tenant", tenant);

                // resultSetIndex follows the order of the select statements in the script.
                // Reordering or inserting a select therefore requires renumbering these cases to
                // match.
                ExecuteReader(dbStorage, command, (reader, resultSetIndex) =>
                {
                    switch (resultSetIndex)
                    {
                        case 0:
                            //target items
                            SelectEntitiesReadRelated("TargetKey", reader, (source, target) =>
                            {
                                // In this result set the requested item is the relation's source,
                                // so the pair is stored in the order the callback receives it.
                                dbStorage.ItemRelations.Add(source, target);

                                var targetType = Get<string>(reader, "TargetType");
                                dbStorage.UpdateType(target, targetType);
                            }, result, additionalEntitiesDict);
                            break;

                        case 1:
                            //source items
                            SelectEntitiesReadRelated("SourceKey", reader, (source, target) =>
                            {
                                // Here the requested item is the relation's target, because the
                                // SQL joins on e.TargetKey. Swapping the arguments stores the
                                // relation in the same source-to-target orientation as case 0.
                                dbStorage.ItemRelations.Add(target, source);

                                var sourceType = Get<string>(reader, "SourceType");
                                // The type belongs to the related item from the SourceKey column,
                                // which the callback receives as its second argument. That is why
                                // it is recorded against that key.
                                dbStorage.UpdateType(target, sourceType);
                            }, result, additionalEntitiesDict);
                            break;

                        case 2:
                            //linked diagrams
                            SelectEntitiesReadRelated("DiagramKey", reader, (source, target) =>
                            {
                                dbStorage.Links.Add(source, target);

                                var diagramType = Get<string>(reader, "DiagramType");
                                dbStorage.UpdateType(target, diagramType);
                            }, result, additionalEntitiesDict);
                            break;

                        case 3:
                            //item shapes
                            SelectEntitiesReadRelated("ShapeKey", reader, (source, target) =>
                            {
                                // A shape row whose key pair CommonUtility.IsDefault flags on
                                // either side throws InvalidOperationException. This aborts
                                // reading before anything is added to ItemShapes for that row.
                                if (CommonUtility.IsDefault(source) || CommonUtility.IsDefault(target))
                                {
                                    throw new InvalidOperationException();
                                }

                                dbStorage.ItemShapes.Add(source, target);

                                var shapeType = Get<string>(reader, "ShapeType");
                                dbStorage.UpdateType(target, shapeType);
                            }, result, additionalEntitiesDict);
                            break;
                    }
                }, () =>
                {
                    //nop
                });
            }
        }

        /// <summary>
        /// Reads the shape relations in both directions for a batch of shapes, using the same
        /// temporary-table pattern as the item query. Only two result sets are produced.
        /// </summary>
        private void SelectEntitiesForShapes(IEnumerable<Guid> shapeEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result, Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict, string tenant)
        {
            if (shapeEntityKeys.IsEmpty())
            {
                return;
            }

            // Result set 0 holds shapes that the requested shapes point to, and result set 1 holds
            // shapes pointing at them. Both keep only related rows whose Entity row has EntityType
            // IShape.
            var select = $@"
                --SelectEntitiesForShapes
                set nocount on;

                create table #shapeEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #shapeEntityKeys
                    select Value from @shapeEntityKeys;

                --target shapes
                select
                    ek.Value as EntityKey,
                    e.TargetKey,
                    s.[Type] as TargetType
                from
                    #shapeEntityKeys ek
                    inner join evvitor.ShapeRelation e with (nolock) on e.Tenant = @tenant and e.SourceKey = ek.Value
                    inner join evvitor.Entity s with (nolock) on s.Tenant = @tenant and e.Tenant = @tenant and s.EntityKey = e.TargetKey and s.EntityType = 'IShape'

                --source shapes
                select
                    ek.Value as EntityKey,
                    e.SourceKey,
                    s.[Type] as SourceType
                from
                    #shapeEntityKeys ek
                    inner join evvitor.ShapeRelation e with (nolock) on e.Tenant = @tenant and e.TargetKey = ek.Value
                    inner join evvitor.Entity s with (nolock) on s.Tenant = @tenant and e.Tenant = @tenant and s.EntityKey = e.SourceKey and s.EntityType = 'IShape'

                set nocount off;
            ";
            using (var command = new System.Data.SqlClient.SqlCommand(select))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = timeout ?? 600;
                this.AddStructuredParameter(command, "@shapeEntityKeys", new GuidsMapper(shapeEntityKeys));
                this.AddClassParameter(command, "@tenant", tenant);

                ExecuteReader(dbStorage, command, (reader, resultSetIndex) =>
                {
                    switch (resultSetIndex)
                    {
                        case 0:
                            //target shapes
                            SelectEntitiesReadRelated("TargetKey", reader, (source, target) =>
                            {
                                dbStorage.ShapeRelations.Add(source, target);

                                var targetType = Get<string>(reader, "TargetType");
                                dbStorage.UpdateType(target, targetType);
                            }, result, additionalEntitiesDict);
                            break;

                        case 1:
                            //source shapes
                            SelectEntitiesReadRelated("SourceKey", reader, (source, target) =>
                            {
                                // The requested shape is the relation's target in this set. The
                                // arguments are swapped so that ShapeRelations holds every pair as
                                // source then target, matching case 0.
                                dbStorage.ShapeRelations.Add(target, source);

                                var sourceType = Get<string>(reader, "SourceType");
                                dbStorage.UpdateType(target, sourceType);
                            }, result, additionalEntitiesDict);
                            break;
                    }
                }, () =>
                {
                    //nop
                });
            }
        }

        /// <summary>
        /// Finds the users that belong to each requested user group through the Membership table.
        /// Unlike the item and shape queries, no type is read, because the script selects only
        /// keys.
        /// </summary>
        private void SelectEntitiesForUserGroups(IEnumerable<Guid> userGroupEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result, Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict, string tenant)
        {
            if (userGroupEntityKeys.IsEmpty())
            {
                return;
            }

            var select = $@"
                --SelectEntitiesForUserGroups
                create table #userGroupEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #userGroupEntityKeys
                    select Value from @userGroupEntityKeys;

                --users
                select
                    ek.Value as EntityKey,
                    e.UserKey
                from
                    #userGroupEntityKeys ek
                    inner join evvitor.Membership e with (nolock) on e.Tenant = @tenant and e.UserGroupKey = ek.Value
            ";
            using (var command = new System.Data.SqlClient.SqlCommand(select))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = timeout ?? 600;
                this.AddStructuredParameter(command, "@userGroupEntityKeys", new GuidsMapper(userGroupEntityKeys));
                this.AddClassParameter(command, "@tenant", tenant);

                ExecuteReader(dbStorage, command, (reader, resultSetIndex) =>
                {
                    // The script yields a single result set, so only index 0 is handled. Any other
                    // index would be ignored.
                    if (resultSetIndex == 0)
                    {
                        //users
                        SelectEntitiesReadRelated("UserKey", reader, (source, target) =>
                        {
                            // The requested group arrives first and the member user second, so
                            // Memberships stores pairs as group then user.
                            dbStorage.Memberships.Add(source, target);
                        }, result, additionalEntitiesDict);
                    }
                }, () =>
                {
                    //nop
                });
            }
        }

        /// <summary>
        /// The mirror of the user-group query: finds the groups that each requested user belongs
        /// to, reading Membership by UserKey.
        /// </summary>
        private void SelectEntitiesForUsers(IEnumerable<Guid> userEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result, Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict, string tenant)
        {
            if (userEntityKeys.IsEmpty())
            {
                return;
            }

            var select = $@"
                --SelectEntitiesForUsers
                create table #userEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #userEntityKeys
                    select Value from @userEntityKeys;

                --user groups
                select
                    ek.Value as EntityKey,
                    e.UserGroupKey
                from
                    #userEntityKeys ek
                    inner join evvitor.Membership e with (nolock) on e.Tenant = @tenant and e.UserKey = ek.Value
            ";
            using (var command = new System.Data.SqlClient.SqlCommand(select))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = timeout ?? 600;
                this.AddStructuredParameter(command, "@userEntityKeys", new GuidsMapper(userEntityKeys));
                this.AddClassParameter(command, "@tenant", tenant);

                ExecuteReader(dbStorage, command, (reader, resultSetIndex) =>
                {
                    if (resultSetIndex == 0)
                    {
                        //user groups
                        SelectEntitiesReadRelated("UserGroupKey", reader, (source, target) =>
                        {
                            // The callback receives the user first and the group second. Swapping
                            // them keeps Memberships in the same group-then-user order that
                            // SelectEntitiesForUserGroups writes, so both directions add matching
                            // entries.
                            dbStorage.Memberships.Add(target, source);
                        }, result, additionalEntitiesDict);
                    }
                }, () =>
                {
                    //nop
                });
            }
        }
    }
}
