/*
 * Keeps the evvitor.ShapeRelation table in step with a storage's in-memory shape relations, and
 * brings the database schema up to the code's VERSION before use. SetEntitiesShapeRelations sends
 * the shapes and their non-transient links as table-valued parameters. It merges them in one batch
 * and reads back each changed link as a source, connection and target triple. UpdateSchemaIfNeeded
 * runs resource scripts batch by batch under impersonation, between CreateLockTable and
 * RemoveLockTable, and then registers the configured tenant. A disposable scope links a context
 * token's cancellation to one SqlCommand.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Plugin.DatabaseStorage.SqlServer.Properties;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using SqlCommand = System.Data.SqlClient.SqlCommand;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        private IEnumerable<RelationChange> SetEntitiesShapeRelations(IEnumerable<DbShape> shapes,
            DbStorage storage, IEnumerable<DbEntityAndChangeTypes> entities, string tenant)
        {
            // With no shapes, both merges would work on empty sets and change nothing, so the
            // round trip is skipped.
            if (shapes.IsEmpty())
            {
                return Enumerable.Empty<RelationChange>();
            }
            // Each MERGE runs against a CTE of this tenant's rows that touch a shape in @entities.
            // The first matches those rows by TargetKey and the second by SourceKey, so the stored
            // links on either side of a shape end up equal to the pairs in @shapeRelations.
            // Missing pairs are inserted and stored pairs absent from the input are deleted. Every
            // insert or delete is copied into #changedShapeRelations with a null ConnectionKey, to
            // be filled in afterwards.
            using (SqlCommand command = new SqlCommand(@"
                    set nocount on;

                    select * into #entities from @entities
                    create nonclustered index IxTmpEntities
                        on #entities ([EntityType])
                        include ([EntityKey])
                    select * into #shapeRelations from @shapeRelations

                    create table #changedShapeRelations
                    (
                        [SourceKey]     uniqueidentifier,
                        [ConnectionKey] uniqueidentifier,
                        [TargetKey]     uniqueidentifier,
                        [Action]        nvarchar(50)        collate database_default
                    );

                    --source shapes
                    with TARGET as
                    (select i.*
                        from evvitor.ShapeRelation i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.TargetKey = e.EntityKey and e.EntityType = 'IShape'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, TargetKey, SourceKey from #shapeRelations r with (nolock) inner join #entities e on r.TargetKey = e.EntityKey and e.EntityType = 'IShape') as s
                    on (t.Tenant = s.Tenant and t.SourceKey = s.SourceKey and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant, SourceKey, TargetKey) values (s.Tenant, s.SourceKey, s.TargetKey)
                    when not matched by source
                        then delete
                    output isnull(s.SourceKey, deleted.SourceKey), null, isnull(s.TargetKey, deleted.TargetKey), $action into #changedShapeRelations;

                    --target shapes
                    with TARGET as
                    (select i.*
                        from evvitor.ShapeRelation i
                            inner join #entities e with (nolock)
                                on (i.Tenant = @tenant and i.SourceKey = e.EntityKey and e.EntityType = 'IShape'))
                    merge into TARGET as t
                    using (select @tenant as Tenant, SourceKey, TargetKey from #shapeRelations r with (nolock) inner join #entities e with (nolock) on r.SourceKey = e.EntityKey and e.EntityType = 'IShape') as s
                    on (t.Tenant = s.Tenant and t.SourceKey = s.SourceKey and t.TargetKey = s.TargetKey)
                    when not matched by target
                        then insert (Tenant, SourceKey, TargetKey) values (s.Tenant, s.SourceKey, s.TargetKey)
                    when not matched by source
                        then delete
                    output isnull(s.SourceKey, deleted.SourceKey), null, isnull(s.TargetKey, deleted.TargetKey), $action into #changedShapeRelations;

                    -- Set ConnectionKey
                    update csr
                        set ConnectionKey = case when se.Tenant is not null then ss.EntityKey else ts.EntityKey end
                    from #changedShapeRelations csr
                        join evvitor.Entity ss with (nolock) on ss.Tenant = @tenant and ss.EntityKey = csr.SourceKey and ss.EntityType = 'IShape'
                        left outer join evvitor.Entity se with (nolock) on se.Tenant = @tenant and se.EntityKey = ss.ItemKey and se.Kind = 1
                        join evvitor.Entity ts with (nolock) on ts.Tenant = @tenant and ts.EntityKey = csr.TargetKey and ts.EntityType = 'IShape'
                        left outer join evvitor.Entity te with (nolock) on te.Tenant = @tenant and te.EntityKey = ts.ItemKey and te.Kind = 1
                    where se.Tenant is not null or te.Tenant is not null
                    -- Update source/target
                    update csr
                        set SourceKey = s.EntityKey
                    from #changedShapeRelations csr
                        join evvitor.ShapeRelation sr with (nolock) on sr.Tenant = @tenant and sr.TargetKey = csr.SourceKey and csr.[Action] = 'Insert'
                        join evvitor.Entity s with (nolock) on s.Tenant = @tenant and s.EntityKey = sr.SourceKey and s.EntityType = 'IShape'
                        join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.EntityKey = s.ItemKey and e.Kind <> 1
                    update csr
                        set TargetKey = s.EntityKey
                    from #changedShapeRelations csr
                        join evvitor.ShapeRelation sr with (nolock) on sr.Tenant = @tenant and sr.SourceKey = csr.TargetKey and csr.[Action] = 'Insert'
                        join evvitor.Entity s with (nolock) on s.Tenant = @tenant and s.EntityKey = sr.TargetKey and s.EntityType = 'IShape'
                        join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.EntityKey = s.ItemKey and e.Kind <> 1;

                    select * from #changedShapeRelations
                        where SourceKey is not null and ConnectionKey is not null and TargetKey is not null;

                    set nocount off;"))
            {
                command.CommandType = CommandType.Text;
                // Every read, merge and update in the script filters on @tenant, so rows of other
                // tenants with the same keys are left alone.
                AddClassParameter(command, "@tenant", tenant);
                // The shapes themselves form @entities; the script joins only rows whose
                // EntityType is 'IShape'.
                AddStructuredParameter(command, "@entities", new EntityListMapper(shapes));
                // Each shape contributes (shape, target) and (source, shape) pairs, skipping keys
                // the storage reports as transient. Union compares tuples by value, so A→B, found
                // as A's target and again as B's source when both shapes are passed, is sent once.
                AddStructuredParameter(command, "@shapeRelations", new ShapeRelationListMapper(
                    shapes.SelectMany(s =>
                        ((SourceTargetRelationManager)storage.ShapeRelations)
                        .GetTargets(s.EntityKey).Where(k => !storage.IsTransientEntityKey(k))
                        .Select(ta => Tuple.Create(s.EntityKey, ta))
                        .Union(
                        ((SourceTargetRelationManager)storage.ShapeRelations)
                        .GetSources(s.EntityKey).Where(k => !storage.IsTransientEntityKey(k))
                        .Select(ta => Tuple.Create(ta, s.EntityKey))))));

                // The timeout scales with the entity count, not the shape count. It is a third of
                // that count with a floor of 120, times 20 seconds: 300 entities give 120 and 2400
                // s, and 900 entities give 300 and 6000 s.
                var d = Math.Max(entities.Count() / 3, 120);
                command.CommandTimeout = d * 20;

                // Columns are read by position in the #changedShapeRelations order. Only rows
                // where one end's item entity has Kind = 1 and both shapes still exist in
                // evvitor.Entity get a ConnectionKey; the rest are filtered out. For example, take
                // shapes A, C and B where only C's item has Kind 1. Inserting A→C sets
                // ConnectionKey to C, then follows the stored C→B link to replace TargetKey with
                // B, giving (A, C, B). Inserting C→B yields the same triple. Deleted rows keep
                // their raw ends.
                return ExecuteReader(storage, command, (SqlDataReader r) => new RelationChange()
                {
                    SourceKey = r.GetGuid(0),
                    ConnectionKey = r.GetGuid(1),
                    TargetKey = r.GetGuid(2),
                    Action = r.GetString(3)
                });
            }
        }

        private void UpdateSchemaIfNeeded(DbConfiguration configuration, DbConfiguration.Mode mode = DbConfiguration.Mode.Open)
        {
            // Splits a script into batches at a newline followed by GO in any letter case and
            // drops empty pieces. Each batch runs with a 3000 second timeout under the
            // WaitAndRetry policy, outside any transaction when trans is null. A failing batch is
            // logged and rethrown, which stops ForEach before the later batches.
            Action<string, SqlConnection, SqlTransaction> executeAndLog = (sql, con, trans) => sql.Split(new[] { "\nGO", "\ngo", "\nGo", "\ngO" }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(r =>
            {
                try
                {
                    using (var c = trans == null ? new SqlCommand(r, con) : new SqlCommand(r, con, trans))
                    {
                        c.CommandTimeout = 3000;
                        c.ExecuteNonQuery(WaitAndRetry.Common);
                    }
                }
                catch (Exception e)
                {
                    ExternalServices.SystemEventLog.LogException(e, exceptionInfo: "Error on UpdateSchemaIfNeeded");
                    throw;
                }
            });
            var connStringBuilder = new SqlConnectionStringBuilder(configuration.SystemSpecificConnectionString);
            using (new ImpersonationScope(
                configuration.ImpersonationDomain,
                configuration.ImpersonationUser,
                configuration.ImpersonationPassword))
            {
                using (var con = new SqlConnection(connStringBuilder.ConnectionString))
                {
                    // RemoveLockTable in the finally block undoes this even when the upgrade
                    // throws. Both calls get the connection while it is closed.
                    CreateLockTable(con); //创建锁表
                    try
                    {
                        con.Open();
                        // Informational messages produced by the scripts are forwarded to the
                        // system event log.
                        con.InfoMessage += (s, e) => ExternalServices.SystemEventLog.LogInformation(
                            0, "SQL Server Storage Output: {0}", e.Message);
                        // A missing evvitor.Info table reports version -1, so a fresh database
                        // always gets the full schema.
                        var versionCommand =
                            @"
                        if (OBJECT_ID('evvitor.Info') is null)
                            select '-1' as Value
                        else
                            select [Value] from evvitor.info with (NOLOCK) where [Key] = 'Version'";

                        // The version read, the schema script and, when no upgrade is needed, the
                        // tenant registration all share this transaction.
                        var transaction = con.BeginTransaction();  //获取事务号
                        using (var cmd = new SqlCommand(versionCommand, con, transaction))
                        {
                            var result = cmd.ExecuteScalar(WaitAndRetry.Common);
                            // A null scalar, as when evvitor.Info exists but has no Version row,
                            // also counts as -1.
                            var currentVersion = int.Parse((string)result ?? "-1");
                            // Any difference triggers the scripts, not only an older version. With
                            // a stored 12 and a VERSION of 10 they still run, but the version row
                            // keeps 12.
                            if (currentVersion != VERSION)
                            {
                                executeAndLog(Resources.DbSchema, con, transaction);
                                transaction.Commit();  //迁移表结构成功，提交事务

                                // If this optional script fails, the connection is closed and
                                // reopened, so the post-transaction script starts on a fresh
                                // session.
                                try
                                {
                                    //预执行SQL；失败不影响后续执行
                                    executeAndLog(Resources.TryBeforePostTransactionSchema, con, null);
                                }
                                catch (Exception ex1)
                                {
                                    LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "Error on trying executing command TryBeforePostTransactionSchema: {Message}", ex1.Message);
                                    con.Close();
                                    con.Open();
                                }

                                //执行事务外的SQL命令
                                executeAndLog(Resources.PostTransactionSchema, con, null);
                                //记录迁移后的版本号
                                var insertCommand = string.Format(@"
                                if not exists (select [Key] from [evvitor].[Info] where [Key] = 'Version')
                                    insert into [evvitor].[Info] ([Key], [Value]) values ('Version', '{0}')
                                else if exists (select [Key] from [evvitor].[Info] where [Key] = 'Version' and {1} > convert(int, [Value]))
                                    update [evvitor].[Info] set [Value] = '{2}' where [Key] = 'Version'", VERSION, VERSION, VERSION);
                                // Inserts the Version row when it is missing and otherwise only
                                // raises it, so the stored number never goes down. If the
                                // post-transaction script throws first, the old number stays and
                                // the upgrade runs again next time.
                                executeAndLog(insertCommand, con, null);

                                transaction = con.BeginTransaction();  //获取新的事务号
                            }

                            // Registration is skipped while evvitor.Tenant does not exist, and an
                            // existing tenant is not inserted twice.
                            using (var addCommand = new SqlCommand(@"
                                if  (OBJECT_ID('evvitor.Tenant') is not null)
                                    if not exists (select Tenant from evvitor.Tenant where Tenant = @tenant)
                                        insert into evvitor.Tenant (Tenant) values (@tenant)
                                ", con, transaction))
                            {
                                // The tenant name comes from the TenantName common property, with
                                // "Default" passed as the second argument.
                                addCommand.Parameters.AddWithValue(
                                    "@tenant",
                                    configuration.GetCommonProperty(TenantName, "Default"));
                                addCommand.ExecuteNonQuery(WaitAndRetry.Common);
                            }
                            // Commits whichever transaction is current: the original one when no
                            // upgrade ran, or the one opened after the schema commit.
                            transaction.Commit();
                        }
                    }
                    finally
                    {
                        con.Close();
                        RemoveLockTable(con);
                    }
                }
            }
        }

        /// <summary>
        /// Ties a context token's RequestCanceled event to one SqlCommand for the life of a using
        /// block. It subscribes only when both arguments are non-null and unsubscribes under the
        /// same check in Dispose, so disposal is what detaches it from a longer-lived token. With
        /// either argument null it does nothing and CancelRequested stays false.
        /// </summary>
        private sealed class CancellationObserverScope : IDisposable
        {
            private readonly IContextToken _contextToken;
            private readonly SqlCommand _command;

            public CancellationObserverScope(IContextToken contextToken, SqlCommand command)
            {
                _contextToken = contextToken;
                _command = command;
                if (_contextToken != null && _command != null)
                {
                    _contextToken.RequestCanceled += OnRequestCanceled;
                }
                CancelRequested = false;
            }

            /// <summary>
            /// Lets the code running the command tell afterwards whether a failure followed a
            /// cancel requested through the token.
            /// </summary>
            public bool CancelRequested { get; private set; }

            public void Dispose()
            {
                if (_contextToken != null && _command != null)
                {
                    _contextToken.RequestCanceled -= OnRequestCanceled;
                }
            }

            /// <summary>
            /// The flag is set before Cancel, so it is already true when the cancelled command's
            /// exception reaches the caller.
            /// </summary>
            private void OnRequestCanceled(object sender, EventArgs e)
            {
                CancelRequested = true;
                _command.Cancel();
            }
        }

        /// <summary>
        /// Read once, on first access to Value; a missing or non-integer
        /// SqlServer.PermissionTimeouts setting gives 36000.
        /// </summary>
        private static Lazy<int> _permissionTimeout = new Lazy<int>(() => int.TryParse(ConfigurationManager.AppSettings["SqlServer.PermissionTimeouts"], out int n) ? n : 36000);

        private bool IsOptimizedSearchType(Type type)
        {
            return _optimizedSearchTypes.Contains(type);
        }
    }
}
