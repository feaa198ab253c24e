using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    // The distribution API of a secondary storage and the ops service's feature flags as a storage models
    // them, requested through Web API's own pipeline over the routes RouteConfig registers (as DataApiTests
    // does), on a memory storage of the test's own for a user signed in on HttpContext.User.
    public class DistributionApiTests : IDisposable
    {
        // Inputs/outputs (the feature flags among them by their stereotype) that are inputs for applications, and the
        // storage's feature flags.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" />
    <AttributeType Key=""AT_PURP"" DataType=""SingleLineText"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_STEREO_TYPE"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FEATURE_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FEATURE_ACTIVATION"" DataType=""SelectionValue"" LanguageIndependent=""true"">
      <Values><Value Key=""AVTX_FEATURE_ACTIVATION_ACTIVATED"" /><Value Key=""AVTX_FEATURE_ACTIVATION_DISABLED"" /></Values>
    </AttributeType>
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_INFO_CARR"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_DESC"" /><AttributeType Key=""AT_PURP"" /><AttributeType Key=""AT_ID"" /><AttributeType Key=""ATX_STEREO_TYPE"" /></AttributeTypes></ItemType>
    <ItemType Key=""OT_APPL_SYS"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_ID"" /></AttributeTypes></ItemType>
    <ItemType Key=""CT_IS_INP_FOR"" Kind=""CXN""><Connections><Connection Source=""OT_INFO_CARR"" Target=""OT_APPL_SYS"" /></Connections></ItemType>
    <ItemType Key=""OTX_FEATURE_FLAG"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""ATX_FEATURE_ID"" /><AttributeType Key=""ATX_FEATURE_ACTIVATION"" /></AttributeTypes></ItemType>
  </ItemTypes>
  <ValueTypes><ValueType Key=""AVTX_FEATURE_ACTIVATION_ACTIVATED"" /><ValueType Key=""AVTX_FEATURE_ACTIVATION_DISABLED"" /></ValueTypes>
  <UserTypes><UserType Key=""UTX_WebUser"" /></UserTypes>
</MXML>";

        // The inputs/outputs facet with the grid that lists them and the detail view whose "IsInputFor" group relates
        // them to their applications; the users.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""InputsOutputs"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /><FacetView Key=""Detail"" Type=""Grid"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""InputOutput""><Mappings><Mapping EntityTypeString=""OT_INFO_CARR"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""Users"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /></FacetViews>
      <ElementTypes><ElementType Name=""User""><Mappings><Mapping EntityTypeString=""UTX_WebUser"" Type=""User"" /></Mappings></ElementType></ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The detail view relates an input to the applications it is an input for (plain item connections).
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid""><ContentDefinitions><ContentDefinition Key=""InputsOutputs""><Groups><Group Key=""General""><Attribute Key=""AT_NAME"" /></Group></Groups></ContentDefinition></ContentDefinitions></ViewDefinition>
    <ViewDefinition Key=""Detail"">
      <ContentDefinitions>
        <ContentDefinition Key=""InputsOutputs"">
          <Groups>
            <Group Key=""IsInputFor"">
              <ConnectedItems Key=""IsInputForApp"" Location=""None"">
                <RelatedFilters><Filter Key=""OT_APPL_SYS"" /></RelatedFilters>
                <RelationFilters><Filter Key=""CT_IS_INP_FOR"" /></RelationFilters>
              </ConnectedItems>
            </Group>
          </Groups>
        </ContentDefinition>
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        // The API names of the types, facets, views and the related group.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_PURP.ApiName"">purpose</String>
  <String Key=""AttributeType.AT_ID.ApiName"">externalid</String>
  <String Key=""AttributeType.ATX_STEREO_TYPE.ApiName"">stereotype</String>
  <String Key=""AttributeType.ATX_FEATURE_ID.ApiName"">featureid</String>
  <String Key=""AttributeType.ATX_FEATURE_ACTIVATION.ApiName"">activation</String>
  <String Key=""ItemType.OT_INFO_CARR.ApiName"">inputoutput</String>
  <String Key=""ItemType.OT_APPL_SYS.ApiName"">application</String>
  <String Key=""ItemType.CT_IS_INP_FOR.ApiName"">isinputfor</String>
  <String Key=""ItemType.OTX_FEATURE_FLAG.ApiName"">featureflag</String>
  <String Key=""UserType.UTX_WebUser.ApiName"">webuser</String>
  <String Key=""FacetType.InputsOutputs.ApiName"">inputsoutputs</String>
  <String Key=""FacetType.Users.ApiName"">users</String>
  <String Key=""ElementType.User.ApiName"">user</String>
  <String Key=""ElementType.InputOutput.ApiName"">inputoutput</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
  <String Key=""FacetView.Detail.ApiName"">detail</String>
  <String Key=""Views.Related.IsInputForApp.ApiName"">isinputforapp</String>
  <String Key=""ValueType.AVTX_FEATURE_ACTIVATION_ACTIVATED.ApiName"">activated</String>
  <String Key=""ValueType.AVTX_FEATURE_ACTIVATION_DISABLED.ApiName"">disabled</String>
</Strings>";

        // The stereotype that marks an input/output as a feature flag of the ops service.
        private const string FEATURE_FLAG_STEREOTYPE = "8E97F67C-71A9-41AB-8B3C-78906AF325E8";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private IStorageContext _context;

        // The storage with its configuration and the cache file protocol, where a distribution has its working folder.
        public DistributionApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var fileProtocols = new FileProtocols();
            fileProtocols.OrderedSettings.Add(new FileProtocolSetting { Key = "Cache", Implementation = "MemoryFileProtocol" });
            _storage.SetObject(fileProtocols);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        // The storage's feature flag that adds the feature flag stereotype to inputs/outputs, in the given state; then
        // the context, which reads the activated features when it is created.
        private void Start(string activation)
        {
            var flag = _storage.CreateTransientItem(ItemKind.OBJ);
            flag.Type = "OTX_FEATURE_FLAG";
            flag.EnsureOriginKey();
            flag.SetAttributeValue("ATX_FEATURE_ID", CultureInfo.InvariantCulture, Features.ADD_FEATURE_FLAG_STEREOTYPE_TO_INPUTS_OUTPUTS_FEATURE);
            flag.SetAttributeValue("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture, activation);
            _storage.StoreWithDependencies(flag);
            _context = ApiTestHost.RegisterServices(_storage);
        }

        // An item with its external id and English name (and description), of a stereotype if given.
        private IItem Item(string type, string id, string stereotype = null, string description = null)
        {
            var enUs = CultureInfo.GetCultureInfo(1033);
            var item = _storage.CreateTransientItem(ItemKind.OBJ);
            item.Type = type;
            item.EnsureOriginKey();
            item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, id);
            item.SetAttributeValue("AT_NAME", enUs, id + " name");
            item.SetAttributeValue("AT_DESC", enUs, description);
            item.SetAttributeValue("ATX_STEREO_TYPE", CultureInfo.InvariantCulture, stereotype);
            _storage.StoreWithDependencies(item);
            return item;
        }

        // Job 12, secondary side: the distribution request names the token for its whole form, its token part holds the
        // connection's token and another part the export tasks (as DistributionImporter sends it). A form not named so is
        // refused; the status of a working folder that never ran is not found. (As the connection authorize service
        // leaves it: the storage's system user signed in.)
        [Fact]
        public void SecondaryDistribution_FormNotNamedAsToken_IsRefused_UnknownFolderIsNotFound()
        {
            Start("AVTX_FEATURE_ACTIVATION_DISABLED");
            ApiTestHost.SignIn(_context, _context.Storage.GetSystemUser());

            var unnamed = ApiTestHost.Send(HttpMethod.Post, "v1/distribution/secondary/distribute", UnnamedForm(new Tasks().ToXml()));
            var (status, _) = ApiTestHost.Send(HttpMethod.Get, $"v1/distribution/secondary/{Guid.NewGuid():N}/status");

            Assert.Equal(HttpStatusCode.BadRequest, unnamed.StatusCode);
            Assert.Equal("Missing distribution token.", unnamed.ReasonPhrase);
            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        // A distribution form as the distribution importer sends it, but the whole form not named as the token: the
        // connection's token in the token part, the tasks (UTF-16) in a file part.
        private static MultipartFormDataContent UnnamedForm(string tasks)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent("connection-token"), "evvitor-distribution-token");
            form.Add(new ByteArrayContent(Encoding.BigEndianUnicode.GetBytes(tasks)), "file", "tasks.xml");
            return form;
        }

        // Job 6, ops service: while the feature is not activated the feature flags are not found; once it is, the
        // inputs/outputs of the feature flag stereotype are listed with their English texts (the description as plain
        // text) and the ids of the applications they are inputs for; another input is not listed.
        [Fact]
        public void OpsServiceFeatureFlags_NotFoundUntilActivated_ThenTheStereotypedInputsWithTheirApplications()
        {
            var flag = Item("OT_INFO_CARR", "flag-1", FEATURE_FLAG_STEREOTYPE, "<p>Shows the <b>new</b> editor</p>");
            Item("OT_INFO_CARR", "plain-1");
            var application = Item("OT_APPL_SYS", "app-1");
            var connection = _storage.CreateTransientItem(ItemKind.CXN);
            connection.Type = "CT_IS_INP_FOR";
            connection.EnsureOriginKey();
            connection.AddSourceItem(flag);
            connection.AddTargetItem(application);
            _storage.StoreWithDependencies(new List<IStorable> { connection, flag, application });
            Start("AVTX_FEATURE_ACTIVATION_DISABLED");
            ApiTestHost.SignIn(_storage, _context, Role.Editor, "UTX_WebUser");

            var (notActivated, _) = ApiTestHost.Send(HttpMethod.Get, "v1/opsservice-featureflags");
            _context.ActivateFeature(FeatureFlagUtility.FindFeatures(_context, new[] { Features.ADD_FEATURE_FLAG_STEREOTYPE_TO_INPUTS_OUTPUTS_FEATURE }).Values.Single());
            var (status, flags) = ApiTestHost.SendJson(HttpMethod.Get, "v1/opsservice-featureflags");

            Assert.Equal(HttpStatusCode.NotFound, notActivated);
            Assert.True(status == HttpStatusCode.OK, status + ": " + flags);
            var listed = Assert.Single(flags["values"]);
            Assert.Equal("flag-1", (string)listed["id"]);
            Assert.Equal("flag-1 name", (string)listed["name"]);
            Assert.Equal("Shows the new editor", (string)listed["description"]);
            Assert.Equal(new[] { "app-1" }, listed["usedByProductIds"].Select(t => (string)t));
        }
    }
}
