/*
 * Parses the schema scripts without a server, using ScriptDom, and records what they create so the
 * program's expectations can be checked against it. The Created visitor walks every batch once and
 * fills four collections: tables and table types with their columns, procedures with their
 * parameter names, and function names. The lazy Schema is shared by both facts. The first fact
 * compares the created objects against the name lists below. The second compares created column
 * lists with what the bulk import's DataTables and the table-valued parameter mappers produce.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Server;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Plugin.DatabaseStorage.SqlServer;
using Evvitor.Plugin.DatabaseStorage.SqlServer.Properties;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Xunit;

namespace Evvitor.Tests
{
    // SQL Server can't run here: the schema scripts that bring a new database to the storage's version are parsed,
    // batch by batch as SqlServerStorageProvider.UpdateSchemaIfNeeded splits them, and must create every object the
    // program's SQL names (the names below are taken from their callers).
    public class SqlSchemaTests
    {
        /// <summary>
        /// Matched without regard to case. A table created without a schema counts as dbo, so
        /// CREATE TABLE TFile satisfies "dbo.TFile".
        /// </summary>
        private static readonly string[] Tables =
        {
            "evvitor.Info", "evvitor.Tenant", "evvitor.Entity", "evvitor.Attribute", "evvitor.File", "dbo.TFile",
            "evvitor.ItemRelation", "evvitor.ShapeRelation", "evvitor.Link", "evvitor.Membership", "evvitor.Reference",
            "evvitor.ReferenceTypes", "evvitor.LinksValueAttribute", "evvitor.SearchableAttribute", "evvitor.SearchData",
            "evvitor.Keywords", "evvitor.Hierarchy", "evvitor.Permission", "evvitor.PermissionRedirect", "evvitor.Object",
            "evvitor.BulkPermission", "evvitor.BulkHierarchy", "evvitor.BulkKeyMapping", "evvitor.BulkAttribute",
            "evvitor.BulkDiagram", "evvitor.BulkItemRelation", "evvitor.BulkItem", "evvitor.BulkLink", "evvitor.BulkMembership",
            "evvitor.BulkShapeRelation", "evvitor.BulkShape", "evvitor.BulkUserGroup", "evvitor.BulkUser", "evvitor.BulkFile",
        };

        /// <summary>
        /// Kept apart from Tables, so "evvitor.Attribute" can be both a table and a table type
        /// without one entry replacing the other.
        /// </summary>
        private static readonly string[] TableTypes =
        {
            "evvitor.StringList", "evvitor.GuidList", "evvitor.IntList", "evvitor.KeyValueList", "evvitor.EntityList",
            "evvitor.Attribute", "evvitor.AttributeList", "evvitor.FileList", "evvitor.ItemRelationList", "evvitor.LinkList",
            "evvitor.MembershipList", "evvitor.ShapeRelationList", "evvitor.RelationChangeList",
            "evvitor.PermissionRedirectNullableList", "evvitor.SplitReferencedOriginKeyList",
        };

        /// <summary>
        /// Only the names are checked; a function's parameters are not recorded.
        /// </summary>
        private static readonly string[] Functions = { "evvitor.Split", "evvitor.SplitKeywords" };

        // Each procedure with the parameters its callers pass.
        private static readonly Dictionary<string, string[]> Procedures = new Dictionary<string, string[]>
        {
            // SqlServerStorageProvider
            ["evvitor.AddPermissionRedirects"] = new[] { "@tenant", "@permissionRedirectList" },
            ["evvitor.ClearPermissions"] = new[] { "@tenant", "@entityKeys" },
            ["evvitor.CopyPermissionsFromUserToUser"] = new[] { "@tenant", "@sourceUserKey", "@targetUserKey" },
            ["evvitor.DeleteEntities"] = new[] { "@entityKeys", "@tenant" },
            ["evvitor.DeleteObject"] = new[] { "@key", "@tenant" },
            ["evvitor.CopyAttribute"] = new[] { "@tenant", "@sourceAttribute", "@targetAttribute", "@sourceCulture", "@targetCulture", "@forceOverwrite", "@entityTypes", "@entityTypeStrings", "@itemKinds" },
            ["evvitor.ConvertAttribute"] = new[] { "@tenant", "@sourceAttribute", "@targetAttribute", "@entityType", "@entityTypeString", "@itemKind" },
            ["evvitor.ConvertCulture"] = new[] { "@tenant", "@sourceLcid", "@targetLcid" },
            ["evvitor.RelateDefaultPermaLinks"] = new[] { "@tenant" },
            ["evvitor.DropAttribute"] = new[] { "@tenant", "@attributeType", "@entityType", "@entityTypeString", "@itemKind" },
            ["evvitor.AddMissingHierarchyOrphaned"] = new[] { "@tenant", "@hierarchyName", "@hierarchicalTypes" },
            ["evvitor.RemoveParentKeyOnRootElements"] = new[] { "@tenant" },
            ["evvitor.GetEntityCount"] = new[] { "@tenant" },
            ["evvitor.GetFileData"] = new[] { "@entityKey", "@tenant" },
            ["evvitor.SetFileData"] = new[] { "@entityKey", "@tenant" },
            ["evvitor.SelectObjects"] = new[] { "@keyPrefix", "@tenant" },
            ["evvitor.GetPermissionRedirects"] = new[] { "@tenant", "@entityKeys" },
            ["evvitor.GetPermissions"] = new[] { "@tenant", "@entityKey", "@userKeys" },
            ["evvitor.GetUserPermissions"] = new[] { "@tenant", "@userKey" },
            ["evvitor.RemovePermissionRedirects"] = new[] { "@tenant", "@requestKeys" },
            ["evvitor.RemoveReferencesFromAttributes"] = new[] { "@tenant", "@entityKeys", "@attributeTypes", "@toBeRemoved" },
            ["evvitor.PadAttributes"] = new[] { "@tenant", "@attributeTypes", "@padString" },
            ["evvitor.SetFile"] = new[] { "@entityKey", "@originApp", "@originKey", "@attributes", "@tenant", "@type", "@name", "@extension", "@mimeType", "@releaseVersionKey", "@data" },
            ["evvitor.StoreLinksValueAttributesAndUpdateReference"] = new[] { "@tenant", "@linksValueAttributes" },
            ["evvitor.SetObject"] = new[] { "@key", "@dataType", "@value", "@tenant" },
            ["evvitor.SetPermissions"] = new[] { "@tenant", "@bulkImportId", "@users" },
            ["evvitor.StoreRelationAttributesAndUpdateReference"] = new[] { "@tenant", "@relationAttributes" },
            ["evvitor.StoreSearchableAttributesAndRebuildSearchData"] = new[] { "@tenant", "@searchableAttributes", "@keywordAttributes" },
            ["evvitor.HierarchyBulkImport"] = new[] { "@tenant", "@bulkImportId" },
            ["evvitor.UpdateHierarchy"] = new[] { "@tenant", "@name", "@childEntityKey", "@newParentEntityKey" },
            ["evvitor.WithdrawAllSpecialPermissionsForEntities"] = new[] { "@entityKeys", "@tenant" },
            ["evvitor.WithdrawAllSpecialPermissionsForUsers"] = new[] { "@userKeys", "@tenant" },
            ["evvitor.ClearBulkImportData"] = new[] { "@tenant", "@bulkImportId" },
            ["evvitor.BulkImport"] = new[] { "@tenant", "@bulkImportId" },
            ["evvitor.SearchEntitiesOfEntityType"] = new[] { "@tenant", "@entityType", "@typeStringFilter", "@typeStringFilterMode", "@itemKindFilter", "@itemKindFilterMode", "@permissionUser" },
            ["evvitor.MoveRenderedDiagramsToFiles"] = new[] { "@tenant", "@fileType", "@attributeTypePrefixes", "@newAttributeTypePrefixes", "@extensions", "@mimeTypes" },
            ["evvitor.MyInfoCount"] = new[] { "@tenant", "@userKey", "@userOriginKey", "@types", "@daySpan" },
            ["evvitor.RemoveAllButOneParentRelations"] = new[] { "@tenant", "@orderByAttribute", "@relations" },
            ["evvitor.ClearStorage"] = new[] { "@tenant" },
            ["evvitor.Maintain"] = new string[0],
            // DbStorage and the framework's converter operations and data sources
            ["evvitor.BuildFullHierarchyInformation"] = new[] { "@tenant", "@mappings", "@rootnodes" },
            ["evvitor.UpdateAttributeValues"] = new[] { "@tenant", "@AttributeType", "@AttributeValue", "@EntityTypes", "@EntityTypeStrings", "@SourceAttributeValues", "@cultures" },
            ["evvitor.ConvertAttributeToPermissionControls"] = new[] { "@tenant" },
            ["evvitor.ChangeConnectionDirection"] = new[] { "@tenant", "@connectionType", "@sourceType", "@targetType" },
            ["evvitor.ConvertAttributeAndValueForEntityType"] = new[] { "@tenant", "@config", "@rowdelimiter", "@valuedelimiter" },
            ["evvitor.ReplaceOriginKeyInReferences"] = new[] { "@tenant", "@oldOriginKey", "@newOriginKey" },
            ["evvitor.RenameTenant"] = new[] { "@oldTenant", "@newTenant" },
            ["evvitor.CopyTenantFromExtern"] = new[] { "@location", "@database", "@passwd", "@user", "@tenant" },
        };

        /// <summary>
        /// Lazy's default mode runs the parse once for both facts. If an assertion inside fails,
        /// that exception is cached and rethrown on every later access to Value.
        /// </summary>
        private static readonly Lazy<Created> Schema = new Lazy<Created>(() =>
        {
            // One visitor collects across all three scripts and every batch.
            var created = new Created();
            // The scripts are visited in this order, so a table, type or procedure created again
            // in a later script replaces the earlier entry.
            foreach (var script in new[] { Resources.DbSchema, Resources.TryBeforePostTransactionSchema, Resources.PostTransactionSchema })
            {
                // split as UpdateSchemaIfNeeded splits
                foreach (var batch in script.Split(new[] { "\nGO", "\ngo", "\nGo", "\ngO" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The true argument turns quoted identifiers on. With "\r\n" endings, a batch
                    // keeps its trailing "\r" and the next one starts with the rest of the GO
                    // line. Two GO lines in a row leave an empty piece, which RemoveEmptyEntries
                    // drops.
                    var fragment = new TSql150Parser(true).Parse(new StringReader(batch), out IList<ParseError> errors);
                    // Error line numbers count from the start of the batch, not the script, so the
                    // batch text is appended to the failure message to locate them.
                    Assert.True(errors.Count == 0, string.Join("\n", errors.Select(e => $"{e.Line}: {e.Message}")) + "\nin batch:\n" + batch);
                    // Accept walks the whole fragment tree and calls the matching Visit overload
                    // for each node.
                    fragment.Accept(created);
                }
            }
            return created;
        });

        [Fact]
        public void SchemaScripts_ParseBatchByBatch_AndCreateEveryObjectTheProgramNames()
        {
            // The first access parses all scripts; a parse error fails this fact here.
            var created = Schema.Value;

            // Except yields the expected names that were not created, so a failure lists exactly
            // those. Objects created but not listed are not flagged.
            Assert.Empty(Tables.Except(created.Tables.Keys, StringComparer.OrdinalIgnoreCase));
            Assert.Empty(TableTypes.Except(created.TableTypes.Keys, StringComparer.OrdinalIgnoreCase));
            Assert.Empty(Functions.Except(created.Functions, StringComparer.OrdinalIgnoreCase));
            foreach (var procedure in Procedures)
            {
                // The lookup ignores case because the dictionary was built with OrdinalIgnoreCase.
                Assert.True(created.Procedures.TryGetValue(procedure.Key, out var parameters), procedure.Key + " is not created");
                // Both sides are sorted first, so parameter order is not checked, but the counts
                // must match. "@AttributeType" equals "@attributetype"; an extra parameter in the
                // script fails the fact.
                Assert.Equal(procedure.Value.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), parameters.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            }
        }

        // SqlBulkCopy fills the staging tables and SQL Server reads table-valued parameters by column position: the
        // bulk import's DataTables (the hierarchy's from HierarchyUtility.CreateBulkHierarchyDataTable) name the staging
        // table's columns in order, and each mapper sends its table type's columns in order, with their SQL types.
        [Fact]
        public void StagingTablesAndTableTypes_TakeTheColumnsTheProgramSends()
        {
            var created = Schema.Value;
            // The cast picks the IStorage overload for the null argument.
            using (var bulkData = new BulkData((IStorage)null))
            {
                // An element with an attribute, as an import leaves it: its tables are made without a target storage too.
                bulkData.StoreWithDependencies(bulkData.CreateTransientAttribute(bulkData.CreateTransientItem(ItemKind.OBJ), "AT_NAME", CultureInfo.InvariantCulture));
                // No key mappings are passed. Each DataTable's name is the staging table's name
                // without its schema.
                foreach (var dataTable in bulkData.CreateDataTables("T1", new List<ISetBulkDataKeyMappingsCommand.KeyMapping>()))
                {
                    // Only column names and their order are compared, and with the default
                    // comparer case counts. "Key UniqueIdentifier" is cut at the space to "Key".
                    // Created.Tables throws KeyNotFoundException if a staging table is not
                    // created.
                    Assert.Equal(created.Tables["evvitor." + dataTable.TableName].Select(c => c.Split(' ')[0]), dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                }
            }

            // The same key serves as both ends of each relation; only the records' metadata is
            // read, not the values.
            var key = Guid.NewGuid();
            var pair = new[] { Tuple.Create(key, key) };
            var mappers = new IEnumerable<SqlDataRecord>[]
            {
                new StringsMapper(new[] { "a" }), new GuidsMapper(new[] { key }), new IntsMapper(new[] { 1 }),
                new KeyValueJsonMapper(new[] { new KeyValuePair<string, object>("AT_NAME", true) }), new ItemRelationListMapper(pair),
                new ShapeRelationListMapper(pair), new LinkListMapper(pair), new MembershipListMapper(pair),
                new OnlyPlainTextAttributeListMapper(new[] { (key, "AT_DESC", 1033, "text") }),
            };
            foreach (var mapper in mappers)
            {
                // First throws on an empty sequence, so each mapper is given exactly one element.
                var record = mapper.First();
                // Each field becomes its name and SqlDbType, such as "Key UniqueIdentifier", in
                // the same form the visitor writes.
                var columns = Enumerable.Range(0, record.FieldCount).Select(i => record.GetSqlMetaData(i)).Select(m => m.Name + " " + m.SqlDbType);
                // The comparison ignores case, which matches SqlDbType names against ScriptDom's
                // SqlDataTypeOption names; both spell NVarChar the same. Counts and order must
                // agree, since SQL Server binds table-valued parameter columns by position.
                Assert.Equal(created.TableTypes[((ISqlTypeName)mapper).TypeName], columns, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Collects what the CREATE statements define. Accept calls these overrides for each
        /// matching node, including nodes nested inside a batch.
        /// </summary>
        private sealed class Created : TSqlFragmentVisitor
        {
            // each table and table type with its columns ("Name SqlType")
            public readonly Dictionary<string, List<string>> Tables = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
                TableTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
                Procedures = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// A list keeps duplicates. Names are only compared without regard to case later, in
            /// the Except.
            /// </summary>
            public readonly List<string> Functions = new List<string>();

            /// <summary>
            /// A missing schema defaults to dbo, and any database part of a three-part name is
            /// dropped.
            /// </summary>
            private static string Name(SchemaObjectName name) => (name.SchemaIdentifier?.Value ?? "dbo") + "." + name.BaseIdentifier.Value;

            /// <summary>
            /// Type arguments are lost: NVARCHAR(50) and NVARCHAR(MAX) both become NVarChar, so
            /// only the base type is compared.
            /// </summary>
            private static List<string> Columns(TableDefinition definition) =>
                definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value + " " + ((SqlDataTypeReference)c.DataType).SqlDataTypeOption).ToList();

            /// <summary>
            /// The indexer replaces an existing entry, so the last CREATE of a name wins.
            /// </summary>
            public override void Visit(CreateTableStatement node) => Tables[Name(node.SchemaObjectName)] = Columns(node.Definition);

            public override void Visit(CreateTypeTableStatement node) => TableTypes[Name(node.Name)] = Columns(node.Definition);

            /// <summary>
            /// ALTER PROCEDURE also reaches this method and is skipped, so only CREATE and CREATE
            /// OR ALTER define a procedure.
            /// </summary>
            public override void Visit(ProcedureStatementBody node)
            {
                if (node is CreateProcedureStatement || node is CreateOrAlterProcedureStatement)
                {
                    // Names keep their leading @, as in "@tenant", to match the expected lists.
                    Procedures[Name(node.ProcedureReference.Name)] = node.Parameters.Select(p => p.VariableName.Value).ToList();
                }
            }

            /// <summary>
            /// As with procedures, ALTER FUNCTION reaches this method and is ignored.
            /// </summary>
            public override void Visit(FunctionStatementBody node)
            {
                if (node is CreateFunctionStatement || node is CreateOrAlterFunctionStatement)
                {
                    Functions.Add(Name(node.Name));
                }
            }
        }
    }
}
