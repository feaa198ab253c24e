using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The data and model Web APIs, requested through Web API's own pipeline over the routes
    // RouteConfig registers, on a file storage of the test's own, for a user signed in as the authorize services leave
    // it (HttpContext.User); the context service hands out the tenant's storage context as the binders read it.
    public class DataApiTests : IDisposable
    {
        // Functions with a name and a cost ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_COST"" DataType=""CombinedValue"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""AT_COST"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
</MXML>";

        // ... in a process facet: functions below functions, its tree starting at the function "root"; the API reads
        // and writes through the full data view.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""FullData"" OrphansView=""FullData"" HierarchicalView=""Tree"">
      <FacetViews>
        <FacetView Key=""FullData"" Type=""Grid"" />
        <FacetView Key=""Tree"" Type=""TreeList"">
          <Structure>
            <RootElement EntityKey=""root"" PrimaryType=""OT_FUNC"" />
          </Structure>
        </FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Function"">
          <Mappings>
            <Mapping EntityTypeString=""OT_FUNC"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
      <HierarchicalElementRelationTypes>
        <HierarchicalElementRelationType ParentPrimaryType=""OT_FUNC"" ChildPrimaryType=""OT_FUNC"" />
      </HierarchicalElementRelationTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The full data view shows the name.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""FullData"">
      <ContentDefinitions>
        <ContentDefinition Key=""Processes"">
          <Groups>
            <Group Key=""General"">
              <Attribute Key=""AT_NAME"" />
              <Attribute Key=""AT_COST"" />
            </Group>
          </Groups>
        </ContentDefinition>
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_COST.ApiName"">cost</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""FacetType.Processes.ApiName"">processes</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""FacetView.FullData.ApiName"">full</String>
  <String Key=""FacetView.Tree.ApiName"">tree</String>
</Strings>";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        public DataApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var root = Function("root");
            _storage.UpdateHierarchy(null, root, "Processes");
            _storage.UpdateHierarchy(root, Function("child"), "Processes");
            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        private IItem Function(string originKey) => ApiTestHost.Item(_storage, "OT_FUNC", originKey);

        // Signs a user of the storage in, an editor or a viewer.
        private void SignIn(Role role) => ApiTestHost.SignIn(_storage, _context, role);

        private static (HttpStatusCode Status, JToken Body) Send(HttpMethod method, string path, object body = null) =>
            ApiTestHost.SendJson(method, path, body == null ? null : JObject.FromObject(body));

        // Job 1: an editor creates a function through the data API and finds it in the list of the facet; a viewer
        // may not create, and an id that the storage does not hold is not found.
        [Fact]
        public void DataApi_EditorCreatesAnElement_ListHoldsIt_ViewerMayNotCreate_MissingIdIsNotFound()
        {
            SignIn(Role.Editor);
            // The unique-id service as ServicesConfig registers it, with a unique-id configuration for no element type.
            ServiceLocator.Current.RegisterType<IUniqueIdService, UniqueIdService>();
            ApiTestHost.Item(_storage, "OTX_UNIQUEID_CONFIG", "uid-config");
            var element = new { properties = new { facetName = "processes", type = "function" } };

            var (created, createdBody) = Send(HttpMethod.Post, "v1/data/elements", element);
            var (listed, list) = Send(HttpMethod.Get, "v1/data/elements?facet=processes");

            Assert.True(created == HttpStatusCode.OK, createdBody?.ToString());
            var id = (string)createdBody["id"];
            Assert.NotNull(_storage.LoadByOriginKey<IItem>(id));
            Assert.True(listed == HttpStatusCode.OK, list?.ToString());
            Assert.Contains(id, list.SelectTokens("$..id").Select(t => (string)t));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v1/data/elements/no-such-id").Status);

            SignIn(Role.Viewer);
            var (refused, reason) = Send(HttpMethod.Post, "v1/data/elements", element);
            Assert.Equal(HttpStatusCode.BadRequest, refused);
            Assert.Contains("editor", (string)reason["message"]);
        }

        // Job 2: the basic API reads one element in one culture, a combined value without a unit as its number.
        [Fact]
        public void BasicApi_GetById_GivesTheElement()
        {
            _storage.LoadByOriginKey<IItem>("child").SetAttributeValue("AT_COST", CultureInfo.InvariantCulture, new CombinedValue { FloatPart = 5 });
            SignIn(Role.Viewer);

            var (status, element) = Send(HttpMethod.Get, "v1/basic/elements/child");

            Assert.True(status == HttpStatusCode.OK, element?.ToString());
            Assert.Equal("child", (string)element["id"]);
            Assert.Equal(5f, (float)element.SelectToken("$..cost.floatPart"));
        }

        // Job 5: the hierarchy of a facet starts at the root of its tree; a facet name that the rules do not know is
        // not found.
        [Fact]
        public void HierarchyApi_GivesTheTreeOfTheFacet_UnknownFacetIsNotFound()
        {
            SignIn(Role.Viewer);

            var (status, tree) = Send(HttpMethod.Get, "v1/hierarchy/processes");

            Assert.True(status == HttpStatusCode.OK, tree?.ToString());
            var root = Assert.Single(tree);
            Assert.Equal("root", (string)root["key"]);
            Assert.Equal("child", (string)root["children"][0]["key"]);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v1/hierarchy/nosuchfacet").Status);
        }

        // Job 5: the facets API lists the facets by their API name.
        [Fact]
        public void FacetsApi_ListsTheFacets()
        {
            SignIn(Role.Viewer);

            var (status, facets) = Send(HttpMethod.Get, "v1/facets");

            Assert.True(status == HttpStatusCode.OK, facets?.ToString());
            Assert.Equal("processes", (string)Assert.Single(facets)["name"]);
        }
    }
}
