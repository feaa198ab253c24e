/*
 * Checks pieces of the SQL Server storage plugin. DbConfiguration splits and decrypts a connection
 * string, the mappers turn tuples and strings into typed records, and a bulk mapping makes an XML
 * round trip. View and find search commands are also built and inspected. The view tests read the
 * command text from ViewArgsCommandBuilder as a plain string. The find test also hands its text to
 * the provider's CreateSearchCommand to check the parameters it binds. No state is shared between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Xunit;

namespace Evvitor.Tests
{
    public class SqlStorageTests
    {
        // The common.* keys are Evvitor's own; SQL Server gets the rest, with the password decrypted.
        [Fact]
        public void ConnectionString_CommonKeysSplitOff_RestDecryptedForSqlServer()
        {
            // The two Evvitor keys differ in case, common. and Common., and both are split off, so
            // the prefix is matched without regard to case.
            var connectionString = "Server=127.0.0.1;Initial Catalog=evvitor;User Id=sa;Password=" + "s3cret".ToEncrypted()
                                   + ";common.tenant=T1;Common.Impersonation.Username=svc";

            var configuration = new DbConfiguration(new SqlServerStorageProvider(), connectionString);

            Assert.Equal("T1", configuration.GetCommonProperty("tenant", (string)null));
            Assert.Equal("svc", configuration.ImpersonationUser);
            Assert.DoesNotContain(configuration.SystemSpecificConnectionDetails.Keys, k => k.StartsWith("common.", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("127.0.0.1", configuration.SystemSpecificConnectionDetails["SERVER"]);
            // Parsing the result with SqlConnectionStringBuilder shows it is a well-formed SQL
            // Server string and that the password now arrives in plain text.
            var sqlServer = new System.Data.SqlClient.SqlConnectionStringBuilder(configuration.SystemSpecificConnectionString);
            Assert.Equal("s3cret", sqlServer.Password);
            Assert.Equal("evvitor", sqlServer.InitialCatalog);
            // Besides the key prefix, the tenant name must not appear anywhere in the provider's
            // string.
            Assert.DoesNotContain("tenant", configuration.SystemSpecificConnectionString);
        }

        [Fact]
        public void ConnectionString_Blank_IsRejectedBeforeTheProvider()
        {
            // The provider is null here, so the whitespace-only string must be refused before the
            // provider is ever used.
            var exception = Assert.Throws<ParameterException>(() => new DbConfiguration(null, "  "));

            Assert.Equal("connectionString", exception.ParamName);
        }

        // Relation pairs go to evvitor.ItemRelationList once each, source first.
        [Fact]
        public void ItemRelationListMapper_SendsEachPairOnce()
        {
            Guid source = Guid.NewGuid(), target = Guid.NewGuid();

            // The repeated source→target pair collapses to one row, but target→source counts as a
            // different pair because order matters, which gives 2 rows.
            var mapper = new ItemRelationListMapper(new[] { Tuple.Create(source, target), Tuple.Create(source, target), Tuple.Create(target, source) });
            var rows = mapper.ToList();

            Assert.Equal("evvitor.ItemRelationList", mapper.TypeName);
            Assert.Equal(2, rows.Count);
            // Column 0 is SourceKey and holds the first element of the tuple; column 1 holds the
            // second.
            Assert.Equal("SourceKey", rows[0].GetName(0));
            Assert.Equal(source, rows[0].GetGuid(0));
            Assert.Equal(target, rows[0].GetGuid(1));
        }

        [Fact]
        public void StringsMapper_KeepsColumnAndLength_DropsDuplicates()
        {
            // The repeated OT_FUNC is sent once, and first-seen order is kept: OT_FUNC, then
            // OT_EVT.
            var rows = new StringsMapper(new[] { "OT_FUNC", "OT_FUNC", "OT_EVT" }, "Type", 255).ToList();

            Assert.Equal(new[] { "OT_FUNC", "OT_EVT" }, rows.Select(r => r.GetString(0)));
            Assert.Equal("Type", rows[0].GetName(0));
            // The length argument 255 becomes the column's MaxLength, which SqlMetaData reports as
            // a long.
            Assert.Equal(255L, rows[0].GetSqlMetaData(0).MaxLength);
        }

        // Only the plain text goes out; blank text and the DataType/Value columns stay NULL.
        [Fact]
        public void OnlyPlainTextAttributeListMapper_SendsPlainTextOnly()
        {
            var key = Guid.NewGuid();

            // Two rows for the same key: an HTML description and a whitespace-only name.
            var rows = new OnlyPlainTextAttributeListMapper(new[] { (key, "AT_DESC", 1033, "<p>Hello <b>world</b></p>"), (key, "AT_NAME", 1033, "  ") }).ToList();

            Assert.Equal(key, rows[0].GetGuid(0));
            Assert.Equal(1033, rows[0].GetInt32(2));
            Assert.True(rows[0].IsDBNull(3));
            Assert.True(rows[0].IsDBNull(4));
            // The markup is stripped and the words are kept, so the text holds Hello but no < at
            // all.
            Assert.Contains("Hello", rows[0].GetString(5));
            Assert.DoesNotContain("<", rows[0].GetString(5));
            // Whitespace-only text counts as blank, so its text column is NULL, not an empty
            // string.
            Assert.True(rows[1].IsDBNull(5));
        }

        // A key mapping of the bulk import read back from its XML keeps the type of its value, here a number.
        [Fact]
        public void BulkMappingAttribute_ReadBackFromXml_KeepsTheTypeOfItsValue()
        {
            var serializer = new XmlSerializer(typeof(BulkMappingAttribute));
            var xml = new StringWriter();
            // Value is set as the int 42, not as text.
            serializer.Serialize(xml, new BulkMappingAttribute { AttributeType = "AT_ID", EntityType = "OT_FUNC", OriginKey = "order", Value = 42 });

            var mapping = (BulkMappingAttribute)serializer.Deserialize(new StringReader(xml.ToString()));

            // The expected value is an int, so this passes only if the deserialized Value is still
            // an int and not the string "42".
            Assert.Equal(42, mapping.Value);
            Assert.Equal("order", mapping.OriginKey);
        }

        // A view's page 2 with a type filter and the user's permission: quotes in the tenant and the type are doubled.
        [Fact]
        public void ViewCommand_EmbedsTenantTypesPageAndPermission()
        {
            var userKey = Guid.NewGuid();
            // The type filter contains a quote so that its escaping in the command text can be
            // checked.
            var view = new EntityViewQuery(Enumerable.Empty<OrderByAttribute>(), new Paging { Page = 2, PageSize = 50 }, typeStringFilter: new[] { "OT_FU'NC" },
                                           culture: CultureInfo.InvariantCulture, permissionType: PermissionType.OpenElement);

            ViewArgsCommandBuilder.GetViewArgsSearchCommand(view, "T'1", new HashSet<string>(), "user-1", false, userKey, Guid.Empty, Role.Viewer,
                                                            out DbEntity selected, out bool _, out bool _, out string commandText);

            Assert.Null(selected);
            Assert.StartsWith("--IViewArgs", commandText);
            // T-SQL escapes a quote inside an N'' literal by doubling it, so the tenant T'1
            // becomes N'T''1'.
            Assert.Contains("m1.Tenant = N'T''1'", commandText);
            Assert.Contains("m1.Type in (N'OT_FU''NC')", commandText);
            Assert.Contains("y.Page = 2", commandText);
            Assert.Contains("pt.OpenElement", commandText);
            // The user key is written into the text as a quoted literal, not passed as a
            // parameter.
            Assert.Contains($"pt.UserKey = '{userKey}'", commandText);
            Assert.Contains("isnull(m.Permitted, 0) = 1", commandText);
        }

        // A hierarchical view asked without a user: the permission is dropped, the hierarchy join stays.
        [Fact]
        public void ViewCommand_InHierarchyWithoutUser_KeepsTheHierarchyJoin()
        {
            var view = new EntityViewQuery(Enumerable.Empty<OrderByAttribute>(), typeStringFilter: new[] { "OT_FUNC" }, culture: CultureInfo.InvariantCulture,
                                           permissionType: PermissionType.OpenElement, hierarchy: new Hierarchy { Name = "Processes", Depth = 2 });

            // This overload takes the tenant second and the view third and has no user arguments,
            // so no permission filter can be built.
            ViewArgsCommandBuilder.GetViewArgsSearchCommand(null, "T1", view, new HashSet<string>(), out DbEntity _, out bool _, out bool _, out string commandText);

            // The hierarchy name is referenced as a parameter here, while the tenant is written
            // into the text.
            Assert.Contains("h.Name = @hierarchyName", commandText);
            Assert.DoesNotContain("pt.UserKey", commandText);
        }

        // Users asked along with containers only: the plain part keeps the entities without a kind and drops the containers.
        [Fact]
        public void ViewCommand_OtherTypesWithContainerKinds_KeepsEntitiesWithoutKind()
        {
            var view = new EntityViewQuery(Enumerable.Empty<OrderByAttribute>(), entityTypeFilter: new[] { typeof(IItem), typeof(IUser) }, culture: CultureInfo.InvariantCulture,
                                           itemKindFilter: new[] { ItemKind.ElementContainer }, permissionType: PermissionType.None);

            // Users have no kind, and the kind filter names containers only, so both out flags
            // come back true.
            ViewArgsCommandBuilder.GetViewArgsSearchCommand(view, "T1", new HashSet<string>(), null, false, Guid.Empty, Guid.Empty, Role.Editor,
                                                            out DbEntity _, out bool searchNonContainer, out bool searchContainer, out string commandText);

            Assert.True(searchNonContainer && searchContainer);
            // In SQL, a NULL kind would make "not in" unknown and drop the row. isnull maps a
            // missing kind to -1, so entities without a kind pass, while kinds 100 and 101 are
            // excluded.
            Assert.Contains("and not isnull(m1.Kind, -1) in (100, 101)", commandText);
        }

        // A find in a hierarchy: the command is marked as a find and takes tenant, hierarchy name and depth as parameters.
        [Fact]
        public void FindCommand_InHierarchy_TakesTenantNameAndDepthAsParameters()
        {
            var hierarchy = new Hierarchy { Name = "Processes", Depth = 2 };
            var find = new FindArgsBuilder(null).WithTypeStrings("OT_FUNC").WithCulture(CultureInfo.InvariantCulture)
                                                .WithPermissionType(PermissionType.None).WithHierarchy(hierarchy);

            FindArgsCommandBuilder.GetFindArgsSearchCommand(find, "T1", new HashSet<string>(), null, false, Guid.Empty, Guid.Empty, Role.Viewer,
                                                            out DbEntity _, out bool _, out bool _, out string commandText);
            // CreateSearchCommand wraps the text and binds @tenant, @hierarchyName and @depth from
            // the tenant argument and the hierarchy.
            var command = new SqlServerStorageProvider().CreateSearchCommand(commandText, "T1", hierarchy);

            Assert.StartsWith("--IFindArgs", command.CommandText);
            Assert.Contains("h.Name = @hierarchyName", command.CommandText);
            // With Depth 2, only children at most two levels below their parent are kept.
            Assert.Contains("h.ChildLevel <= h.ParentLevel + @depth", command.CommandText);
            Assert.DoesNotContain("pt.UserKey", command.CommandText);
            Assert.Equal("T1", command.Parameters["@tenant"].Value);
            Assert.Equal("Processes", command.Parameters["@hierarchyName"].Value);
            // The depth is bound as the int 2 from the hierarchy, not as text.
            Assert.Equal(2, command.Parameters["@depth"].Value);
        }
    }
}
