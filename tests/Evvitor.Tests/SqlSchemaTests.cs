using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Evvitor.Plugin.DatabaseStorage.SqlServer.Properties;
using Xunit;

namespace Evvitor.Tests
{
    // SQL Server can't run here: the schema scripts that bring a new database to the storage's version are parsed,
    // batch by batch as SqlServerStorageProvider.UpdateSchemaIfNeeded splits them, and must create every object the
    // program's SQL names (the names below are taken from the callers in 006 and 015-017).
    public class SqlSchemaTests
    {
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

        private static readonly string[] TableTypes =
        {
            "evvitor.StringList", "evvitor.GuidList", "evvitor.IntList", "evvitor.KeyValueList", "evvitor.EntityList",
            "evvitor.Attribute", "evvitor.AttributeList", "evvitor.FileList", "evvitor.ItemRelationList", "evvitor.LinkList",
            "evvitor.MembershipList", "evvitor.ShapeRelationList", "evvitor.RelationChangeList",
            "evvitor.PermissionRedirectNullableList", "evvitor.SplitReferencedOriginKeyList",
        };

        private static readonly string[] Functions = { "evvitor.Split", "evvitor.SplitKeywords" };

        // Each procedure with the parameters its callers pass.
        private static readonly Dictionary<string, string[]> Procedures = new Dictionary<string, string[]>
        {
            // 016 SqlServerStorageProvider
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
            // 015 DbStorage and the 006 converter operations and data sources
            ["evvitor.BuildFullHierarchyInformation"] = new[] { "@tenant", "@mappings", "@rootnodes" },
            ["evvitor.UpdateAttributeValues"] = new[] { "@tenant", "@AttributeType", "@AttributeValue", "@EntityTypes", "@EntityTypeStrings", "@SourceAttributeValues", "@cultures" },
            ["evvitor.ConvertAttributeToPermissionControls"] = new[] { "@tenant" },
            ["evvitor.ChangeConnectionDirection"] = new[] { "@tenant", "@connectionType", "@sourceType", "@targetType" },
            ["evvitor.ConvertAttributeAndValueForEntityType"] = new[] { "@tenant", "@config", "@rowdelimiter", "@valuedelimiter" },
            ["evvitor.ReplaceOriginKeyInReferences"] = new[] { "@tenant", "@oldOriginKey", "@newOriginKey" },
            ["evvitor.RenameTenant"] = new[] { "@oldTenant", "@newTenant" },
            ["evvitor.CopyTenantFromExtern"] = new[] { "@location", "@database", "@passwd", "@user", "@tenant" },
        };

        [Fact]
        public void SchemaScripts_ParseBatchByBatch_AndCreateEveryObjectTheProgramNames()
        {
            var created = new Created();
            foreach (var script in new[] { Resources.DbSchema, Resources.TryBeforePostTransactionSchema, Resources.PostTransactionSchema })
            {
                // split as UpdateSchemaIfNeeded splits
                foreach (var batch in script.Split(new[] { "\nGO", "\ngo", "\nGo", "\ngO" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var fragment = new TSql150Parser(true).Parse(new StringReader(batch), out IList<ParseError> errors);
                    Assert.True(errors.Count == 0, string.Join("\n", errors.Select(e => $"{e.Line}: {e.Message}")) + "\nin batch:\n" + batch);
                    fragment.Accept(created);
                }
            }

            Assert.Empty(Tables.Except(created.Tables, StringComparer.OrdinalIgnoreCase));
            Assert.Empty(TableTypes.Except(created.TableTypes, StringComparer.OrdinalIgnoreCase));
            Assert.Empty(Functions.Except(created.Functions, StringComparer.OrdinalIgnoreCase));
            foreach (var procedure in Procedures)
            {
                Assert.True(created.Procedures.TryGetValue(procedure.Key, out var parameters), procedure.Key + " is not created");
                Assert.Equal(procedure.Value.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), parameters.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            }
        }

        private sealed class Created : TSqlFragmentVisitor
        {
            public readonly List<string> Tables = new List<string>(), TableTypes = new List<string>(), Functions = new List<string>();
            public readonly Dictionary<string, List<string>> Procedures = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            private static string Name(SchemaObjectName name) => (name.SchemaIdentifier?.Value ?? "dbo") + "." + name.BaseIdentifier.Value;

            public override void Visit(CreateTableStatement node) => Tables.Add(Name(node.SchemaObjectName));

            public override void Visit(CreateTypeTableStatement node) => TableTypes.Add(Name(node.Name));

            public override void Visit(ProcedureStatementBody node)
            {
                if (node is CreateProcedureStatement || node is CreateOrAlterProcedureStatement)
                {
                    Procedures[Name(node.ProcedureReference.Name)] = node.Parameters.Select(p => p.VariableName.Value).ToList();
                }
            }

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
