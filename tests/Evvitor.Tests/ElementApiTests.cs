using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The element subscriptions, leaders, data (v2) and Power Platform (v2 parent, v1 element) Web APIs,
    // requested through Web API's own pipeline over the routes RouteConfig registers (ApiTestHost), on a memory storage
    // of the test's own, for a user signed in on HttpContext.User.
    public class ElementApiTests : IDisposable
    {
        // Functions; org units with their leaders and positions with their employee; web users with their e-mail and
        // their subscription groups, which hold subscription links (permalinks) to the elements subscribed to.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_EMPL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_STATE_1"" DataType=""SelectionValue"" LanguageIndependent=""true""><Values><Value Key=""AVTX_RELEASED"" /></Values></AttributeType>
    <AttributeType Key=""ATX_LEADER"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PROFILE_EMAIL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PROFILE_SUBSCRIPTIONS"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_SUBSCRIPTION_USER"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_HASH"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_PROPERTIES"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <DiagramTypes>
    <DiagramType Key=""MTX_SUBSCRIPTIONS""><AttributeTypes><AttributeType Key=""ATX_SUBSCRIPTION_USER"" /></AttributeTypes></DiagramType>
  </DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_ORG_UNIT_CONTAINER"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""ATX_LEADER"" /><AttributeType Key=""AT_STATE_1"" /></AttributeTypes></ItemType>
    <ItemType Key=""OT_POS"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_EMPL"" /></AttributeTypes></ItemType>
    <ItemType Key=""LNK_PERMANENT"" Kind=""SYS""><AttributeTypes><AttributeType Key=""AT_ID"" /><AttributeType Key=""ATX_LINK_HASH"" /><AttributeType Key=""ATX_LINK_PROPERTIES"" /></AttributeTypes></ItemType>
  </ItemTypes>
  <ShapeTypes><ShapeType Key=""STX_SUBSCRIPTION_LINK"" /></ShapeTypes>
  <ValueTypes><ValueType Key=""AVTX_RELEASED"" /></ValueTypes>
  <UserTypes>
    <UserType Key=""UTX_WebUser""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_ID"" /><AttributeType Key=""ATX_PROFILE_EMAIL"" /><AttributeType Key=""ATX_PROFILE_SUBSCRIPTIONS"" /></AttributeTypes></UserType>
  </UserTypes>
</MXML>";

        // Processes (a grid of the functions and their tree), the organization (a grid of the org units and their tree
        // with the positions below them) and the users.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""FullData"" OrphansView=""FullData"" HierarchicalView=""Tree"">
      <FacetViews>
        <FacetView Key=""FullData"" Type=""Grid"" />
        <FacetView Key=""Tree"" Type=""TreeList""><Structure><RootElement EntityKey=""root"" PrimaryType=""OT_FUNC"" /></Structure></FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Function""><Mappings><Mapping EntityTypeString=""OT_FUNC"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
      <HierarchicalElementRelationTypes>
        <HierarchicalElementRelationType ParentPrimaryType=""OT_FUNC"" ChildPrimaryType=""OT_FUNC""><Mappings><Mapping Type=""Item"" /></Mappings></HierarchicalElementRelationType>
      </HierarchicalElementRelationTypes>
    </FacetType>
    <FacetType Name=""Organization"" DefaultView=""Grid"" HierarchicalView=""TreeList"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /><FacetView Key=""TreeList"" Type=""TreeList"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""OrgUnit""><Mappings><Mapping EntityTypeString=""OTX_ORG_UNIT_CONTAINER"" Type=""Item"" /></Mappings></ElementType>
        <ElementType Name=""Position""><Mappings><Mapping EntityTypeString=""OT_POS"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
      <HierarchicalElementRelationTypes>
        <HierarchicalElementRelationType ParentPrimaryType=""OTX_ORG_UNIT_CONTAINER"" ChildPrimaryType=""OT_POS""><Mappings><Mapping Type=""Item"" /></Mappings></HierarchicalElementRelationType>
      </HierarchicalElementRelationTypes>
    </FacetType>
    <FacetType Name=""Users"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /><FacetView Key=""FullData"" Type=""Grid"" /><FacetView Key=""Detail"" Type=""Grid"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""User""><Mappings><Mapping EntityTypeString=""UTX_WebUser"" Type=""User"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The views show the name.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""FullData"">
      <ContentDefinitions>
        <ContentDefinition Key=""Processes""><Groups><Group Key=""General""><Attribute Key=""AT_NAME"" /></Group></Groups></ContentDefinition>
        <ContentDefinition Key=""Users"" />
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_ID.ApiName"">externalid</String>
  <String Key=""AttributeType.AT_EMPL.ApiName"">employee</String>
  <String Key=""AttributeType.AT_STATE_1.ApiName"">state</String>
  <String Key=""ValueType.AVTX_RELEASED.ApiName"">released</String>
  <String Key=""AttributeType.ATX_LEADER.ApiName"">leader</String>
  <String Key=""AttributeType.ATX_PROFILE_EMAIL.ApiName"">email</String>
  <String Key=""AttributeType.ATX_PROFILE_SUBSCRIPTIONS.ApiName"">subscriptions</String>
  <String Key=""AttributeType.ATX_SUBSCRIPTION_USER.ApiName"">subscriptionuser</String>
  <String Key=""AttributeType.ATX_LINK_HASH.ApiName"">linkhash</String>
  <String Key=""AttributeType.ATX_LINK_PROPERTIES.ApiName"">linkproperties</String>
  <String Key=""DiagramType.MTX_SUBSCRIPTIONS.ApiName"">subscriptiongroup</String>
  <String Key=""ShapeType.STX_SUBSCRIPTION_LINK.ApiName"">subscriptionlink</String>
  <String Key=""ItemType.LNK_PERMANENT.ApiName"">permalink</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""ItemType.OTX_ORG_UNIT_CONTAINER.ApiName"">orgunit</String>
  <String Key=""ItemType.OT_POS.ApiName"">position</String>
  <String Key=""UserType.UTX_WebUser.ApiName"">webuser</String>
  <String Key=""FacetType.Processes.ApiName"">processes</String>
  <String Key=""FacetType.Organization.ApiName"">organization</String>
  <String Key=""FacetType.Users.ApiName"">users</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""ElementType.OrgUnit.ApiName"">orgunit</String>
  <String Key=""ElementType.Position.ApiName"">position</String>
  <String Key=""ElementType.User.ApiName"">user</String>
  <String Key=""FacetView.FullData.ApiName"">full</String>
  <String Key=""FacetView.Tree.ApiName"">tree</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
  <String Key=""FacetView.Detail.ApiName"">detail</String>
  <String Key=""FacetView.TreeList.ApiName"">treelist</String>
</Strings>";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        public ElementApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var root = Item("OT_FUNC", "root");
            _storage.UpdateHierarchy(null, root, "Processes");
            _storage.UpdateHierarchy(root, Item("OT_FUNC", "child"), "Processes");
            Item("OT_FUNC", "other");
            // Org units are release-cycle elements without versions (the leaders API reads their version entity).
            var behaviours = new Behaviours();
            behaviours.ReleaseBehaviourSetting.OrderedTypes.Add(new ReleaseCycleElementType { Key = "OrgUnit", VersionType = "OTX_ORG_UNIT_CONTAINER", StateAttribute = "AT_STATE_1" });
            _storage.SetObject(behaviours);
            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        private IItem Item(string type, string originKey, Action<IItem> setUp = null) => ApiTestHost.Item(_storage, type, originKey, setUp);

        // Signs a web user of the storage in, with an e-mail.
        private IUser SignIn(Role role, string email = null) =>
            ApiTestHost.SignIn(_storage, _context, role, "UTX_WebUser", user => user.SetAttributeValue("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture, email));

        private static (HttpStatusCode Status, JToken Body) Ok(string path)
        {
            var response = ApiTestHost.SendJson(HttpMethod.Get, path);
            Assert.True(response.Status == HttpStatusCode.OK, response.Status + ": " + response.Body);
            return response;
        }

        private static HttpStatusCode Status(string path) => ApiTestHost.Send(HttpMethod.Get, path).Status;

        // Job 7: a user who subscribed to a function (through his subscription group, as AddSubscriptionAction does) is
        // its subscriber; a function without subscribers and an id the storage does not hold are not found (the
        // subscription information is none for both).
        [Fact]
        public void Subscriptions_GiveTheSubscribers_NoneAndMissingIdAreNotFound()
        {
            var subscriber = SignIn(Role.Viewer, "reader@example.org");
            var group = subscriber.GetOrCreateSubscriptionLinkGroups().First();
            _storage.StoreWithDependencies(new System.Collections.Generic.List<IStorable> { subscriber, group.Diagram });
            _context.CreateSubscriptionLink(group, new PermaLinkProperties { AreaId = "BasePlugin", ControllerId = "Facet", ActionId = "Index", ContextKey = "child", FacetTypeName = "Processes", RoleId = "viewer" });

            var (_, body) = Ok("v1/subscriptions/child");

            Assert.Equal(subscriber.OriginKey, (string)body["users"].Single()["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Status("v1/subscriptions/root"));
            Assert.Equal(HttpStatusCode.NotFound, Status("v1/subscriptions/no-such-id"));
        }

        // Job 7: the leader of an org unit (found by his e-mail) leads it, the position below it and its employee;
        // a request without an e-mail is not routed.
        [Fact]
        public void Leaders_GiveTheOrgUnitsPositionsAndEmployeesOfTheLeader_MissingEmailIsNotFound()
        {
            var employee = SignIn(Role.Viewer, "clerk@example.org");
            var leader = SignIn(Role.Viewer, "lead@example.org");
            var unit = Item("OTX_ORG_UNIT_CONTAINER", "sales", u =>
            {
                u.SetOriginKeys("ATX_LEADER", leader.OriginKey);
                u.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_RELEASED");
            });
            var position = Item("OT_POS", "sales-clerk", p => p.SetOriginKeys("AT_EMPL", employee.OriginKey));
            _storage.UpdateHierarchy(null, unit, "Organization");
            _storage.UpdateHierarchy(unit, position, "Organization");

            Assert.Equal("sales", (string)Ok("v1/leaders/lead%40example.org/orgunits").Body["values"].Single()["id"]);
            Assert.Equal("sales-clerk", (string)Ok("v1/leaders/lead%40example.org/positions").Body["values"].Single()["id"]);
            Assert.Equal(employee.OriginKey, (string)Ok("v1/leaders/lead%40example.org/employees").Body["values"].Single()["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Status("v1/leaders/orgunits"));
        }

        // Job 1: the data API (v2) pages the functions (root, other, child) ordered by name, descending, in the asked
        // culture; an id the storage does not hold is not found.
        [Fact]
        public void DataV2_PagesOrderedElements_MissingIdIsNotFound()
        {
            SignIn(Role.Viewer);

            var (_, page) = Ok("v2/data/elements?facet=processes&orderBy=name%20desc&page=3&pageSize=1&lcid=1033");

            Assert.Equal("child", (string)Assert.Single(page["values"])["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Status("v2/data/elements/no-such-id"));
        }

        // Job 1: an element posted with its id and an empty version id updates that element; none is inserted.
        [Fact]
        public void DataV2_PostWithIdAndEmptyVersionId_UpdatesTheElement()
        {
            SignIn(Role.Editor);
            var element = new JObject { ["id"] = "other", ["properties"] = new JObject { ["facetName"] = "processes", ["type"] = "function", ["versionId"] = "" } };

            var (status, body) = ApiTestHost.SendJson(HttpMethod.Post, "v2/data/elements", element);

            Assert.True(status == HttpStatusCode.OK, status + ": " + body);
            Assert.Equal("other", (string)body["id"]);
            Assert.Equal(3, Ok("v2/data/elements?facet=processes&pageSize=10").Body["values"].Count());
        }

        // Job 3: the parent of a function in the process tree (v2); an id the storage does not hold is not found (parent
        // and children).
        [Fact]
        public void PowerPlatformV2_GivesTheParentInTheTree_MissingIdIsNotFound()
        {
            SignIn(Role.Viewer);

            var (_, parent) = Ok("v2/powerplatform/elements/child/parent?view=tree");

            Assert.Equal("root", (string)parent["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Status("v2/powerplatform/elements/no-such-id/parent"));
            Assert.Equal(HttpStatusCode.NotFound, Status("v2/powerplatform/elements/no-such-id/children"));
        }

        // Job 3: nulls asked for from the Power Platform API (v2 and v1) are in its responses only: the JSON settings the
        // other APIs share stay as they are, so the data API (v2) still leaves null members out.
        [Fact]
        public void PowerPlatform_IncludeNullLeavesTheOtherApisWithoutNulls()
        {
            SignIn(Role.Viewer);

            var (_, parent) = Ok("v2/powerplatform/elements/child/parent?view=tree&includeNull=true");
            var (_, root) = Ok("v1/powerplatform/elements/root?includeNull=true");
            var (_, element) = Ok("v2/data/elements/root");

            Assert.Equal(JTokenType.Null, parent["responsibleId"]?.Type);
            Assert.Equal(JTokenType.Null, root["responsibleId"]?.Type);
            Assert.Null(element["properties"]["versionId"]);
        }
    }
}
