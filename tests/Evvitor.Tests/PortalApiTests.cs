using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The portal element views, the diagram interchange and the hook and consolidation APIs,
    // requested through Web API's own pipeline over the routes RouteConfig registers (as DataApiTests does), on a
    // file storage of the test's own for a signed-in user.
    public class PortalApiTests : IDisposable
    {
        // Process diagrams with functions on them (and the state that rendering tailors by), org units, web users
        // with their e-mail, and web hooks (of the type the web hook service serves, named and described as hooks are)
        // connected to a hook folder.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PROFILE_EMAIL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_STATE_1"" DataType=""SingleLineText"" />
  </AttributeTypes>
  <DiagramTypes><DiagramType Key=""MTX_SUB_PROCESS"" /></DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_SUB_PROCESS""><Shape Key=""ST_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping></ItemType>
    <ItemType Key=""OTX_ORG_UNIT_CONTAINER"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_HOOK_FOLDER"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_WEB_HOOK"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></ItemType>
    <ItemType Key=""CT_HOOK"" Kind=""CXN""><Connections><Connection Source=""OTX_HOOK_FOLDER"" Target=""OTX_WEB_HOOK"" /></Connections></ItemType>
  </ItemTypes>
  <ShapeTypes><ShapeType Key=""ST_FUNC"" /></ShapeTypes>
  <UserTypes><UserType Key=""UTX_WebUser""><AttributeTypes><AttributeType Key=""ATX_PROFILE_EMAIL"" /></AttributeTypes></UserType></UserTypes>
</MXML>";

        // Processes (diagrams and functions), the organization (grid and tree of org units), the users and the
        // service hooks (a tree whose webhooks an editor may insert under the hook folder, on the hooks' data source).
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""FullData"" OrphansView=""FullData"">
      <FacetViews><FacetView Key=""FullData"" Type=""Grid"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""Process""><Mappings><Mapping EntityTypeString=""MTX_SUB_PROCESS"" Type=""Diagram"" /></Mappings></ElementType>
        <ElementType Name=""Function"" IsConsolidatable=""true""><Mappings><Mapping EntityTypeString=""OT_FUNC"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""Organization"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /><FacetView Key=""TreeList"" Type=""TreeList"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""OrgUnit""><Mappings><Mapping EntityTypeString=""OTX_ORG_UNIT_CONTAINER"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""Users"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /><FacetView Key=""FullData"" Type=""Grid"" /></FacetViews>
      <ElementTypes>
        <ElementType Name=""User""><Mappings><Mapping EntityTypeString=""UTX_WebUser"" Type=""User"" /></Mappings></ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""ServiceHooks"" DefaultView=""TreeList"">
      <FacetViews><FacetView Key=""TreeList"" Type=""TreeList""><DataSource Implementation=""HooksDataSource""><Setting key=""MapToEditorMode"" value=""true"" /></DataSource></FacetView></FacetViews>
      <ElementTypes>
        <ElementType Name=""HookFolder""><Mappings><Mapping EntityTypeString=""OTX_HOOK_FOLDER"" Type=""Item"" /></Mappings></ElementType>
        <ElementType Name=""WebHook""><Mappings><Mapping EntityTypeString=""OTX_WEB_HOOK"" Type=""Item"" /></Mappings></ElementType>
      </ElementTypes>
      <HierarchicalElementRelationTypes>
        <HierarchicalElementRelationType ParentPrimaryType=""OTX_HOOK_FOLDER"" ChildPrimaryType=""OTX_WEB_HOOK"" CxnDirection=""FromParentToChild""><Mappings><Mapping Type=""Item"" EntityTypeString=""CT_HOOK"" /></Mappings></HierarchicalElementRelationType>
      </HierarchicalElementRelationTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The full data of the processes shows the name.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""FullData""><ContentDefinitions><ContentDefinition Key=""Processes""><Groups><Group Key=""General""><Attribute Key=""AT_NAME"" /></Group></Groups></ContentDefinition></ContentDefinitions></ViewDefinition>
  </ViewDefinitions>
</Views>";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        public PortalApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            var serializer = new DotNetFrameworkXmlSerializer();
            _storage.SetObject(new EvvitorConfigurationTemplate { Id = "tests", Name = "Tests" });
            var method = (Method)serializer.Deserialize(METHOD, typeof(Method));
            _storage.SetMethod(method);
            var ruleSet = (RuleSet)serializer.Deserialize(RULE_SET, typeof(RuleSet));
            _storage.SetObject(ruleSet);
            _storage.SetObject((Views)serializer.Deserialize(VIEWS, typeof(Views)));
            _storage.SetObject(new LayoutConfig());
            // Every method type, facet, view and element type has its API name in the invariant strings.
            var strings = new Strings();
            foreach (var entry in method.OrderedAttributeTypes.Cast<ILocalizedDisplayName>().Concat(method.OrderedDiagramTypes).Concat(method.OrderedItemTypes)
                .Concat(method.OrderedShapeTypes).Concat(method.OrderedUserTypes).Concat(method.OrderedValueTypes)
                .Concat(ruleSet.OrderedFacetTypes).Concat(ruleSet.OrderedFacetTypes.SelectMany(f => f.OrderedElementTypes))
                .Concat(ruleSet.OrderedFacetTypes.SelectMany(f => f.OrderedFacetViews)))
            {
                // The full data view is "full", the view the context token binder takes by default.
                strings.TryAddString(entry.TextKey + ".ApiName", entry.TextKey == "FacetView.FullData" ? "full" : entry.TextKey.Split('.').Last().ToLowerInvariant());
            }
            _storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, strings);
            // Its one data culture, English, has its texts too.
            _storage.SetObject(typeof(Strings), "en", strings);
            ApiTestHost.AddCulture(_storage);

            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        private IItem Item(string type, string originKey) => ApiTestHost.Item(_storage, type, originKey);

        // A process diagram "order" with the function "check-order" on it.
        private IDiagram Process()
        {
            var diagram = _storage.CreateTransientDiagram();
            diagram.Type = "MTX_SUB_PROCESS";
            diagram.OriginKey = "order";
            diagram.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "Order");
            var shape = _storage.CreateTransientShape();
            shape.Type = "ST_FUNC";
            shape.Item = _storage.CreateTransientItem(ItemKind.OBJ);
            shape.Item.Type = "OT_FUNC";
            shape.Item.OriginKey = "check-order";
            shape.Item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "Check order");
            shape.EnsureOriginKey();
            shape.Diagram = diagram;
            shape.Position = new System.Drawing.PointF(100, 100);
            shape.Size = new System.Drawing.SizeF(100, 60);
            _storage.StoreWithDependencies(new List<IStorable> { diagram, shape });
            return diagram;
        }

        // Signs a web user of the storage in, an editor or a viewer.
        private IUser SignIn(Role role, string email = null) =>
            ApiTestHost.SignIn(_storage, _context, role, "UTX_WebUser", user =>
            {
                if (email != null)
                {
                    user.SetAttributeValue("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture, email);
                }
            });

        private static (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, object body = null) =>
            ApiTestHost.Send(method, "v1/" + path, body == null ? null : JObject.FromObject(body));

        internal static JToken Ok((HttpStatusCode Status, string Body) response)
        {
            Assert.True(response.Status == HttpStatusCode.OK, response.Status + ": " + response.Body);
            return string.IsNullOrEmpty(response.Body) ? null : JToken.Parse(response.Body);
        }

        // Job 7: the details of a process list the functions on its diagram as tasks; the participants of a
        // function are given; an id the storage does not hold is not found.
        [Fact]
        public void ElementViews_GiveDetailsAndParticipants_MissingIdIsNotFound()
        {
            Process();
            SignIn(Role.Viewer);

            Assert.Contains("check-order", Ok(Send(HttpMethod.Get, "details/order")).SelectTokens("$..id").Select(t => (string)t));
            Ok(Send(HttpMethod.Get, "participants/check-order"));
            foreach (var path in new[] { "details/", "participants/" })
            {
                Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, path + "no-such-id").Status);
            }
        }

        // Job 7: the leaders API looks the user up by e-mail among the web users (their e-mail kept without culture);
        // an e-mail that no user has leads no org units.
        [Fact]
        public void Leaders_UnknownEmail_LeadsNoOrgUnits()
        {
            SignIn(Role.Viewer, "lead@example.org");
            Item("OTX_ORG_UNIT_CONTAINER", "sales");

            var units = Ok(Send(HttpMethod.Get, "leaders/nobody%40example.org/orgunits"));

            Assert.Empty(units.SelectTokens("$..id"));
        }

        // Job 9: the layout JSON of a diagram holds its function; the BPMN export of it names the function; an id
        // the storage does not hold is not found (graphic) or refused (BPMN).
        [Fact]
        public void Graphic_And_Bpmn_OfADiagram_MissingIdIsRefused()
        {
            Process();
            SignIn(Role.Viewer);

            Assert.Equal("check-order", (string)Ok(Send(HttpMethod.Get, "graphic/order")).SelectToken("content.nodes[0].elementId"));
            var bpmn = Send(HttpMethod.Get, "bpmn/order");
            Assert.True(bpmn.Status == HttpStatusCode.OK, bpmn.Status + ": " + bpmn.Body);
            Assert.Contains("Check order", bpmn.Body);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "graphic/no-such-id").Status);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "bpmn/no-such-id").Status);
        }

        // Job 11: an editor creates a webhook under the hook folder and deletes it again; a viewer may not create
        // one, and a webhook id the storage does not hold is not found.
        [Fact]
        public void WebHook_EditorCreatesAndDeletes_ViewerIsRefused_MissingIdIsNotFound()
        {
            Item("OTX_HOOK_FOLDER", "2EFB7B53-D8C8-448C-80F6-3D0E3DB51CFA");
            var hook = new { name = "On release", url = "https://hooks.example.org/", method = "POST" };
            SignIn(Role.Viewer);
            var refused = Send(HttpMethod.Post, "webhooks", hook);
            Assert.True(refused.Status == HttpStatusCode.BadRequest, refused.Status + ": " + refused.Body);

            SignIn(Role.Editor);
            var id = (string)Ok(Send(HttpMethod.Post, "webhooks", hook))["id"];

            Assert.Equal("https://hooks.example.org/", _storage.LoadByOriginKey<IItem>(id).GetAttributeValue<string>("ATX_REQUEST_URL", CultureInfo.InvariantCulture));
            Ok(Send(HttpMethod.Delete, "webhooks/" + id));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "webhooks/" + id).Status);
        }

        // Job 11: whether a function can be consolidated is answered for it; a target the storage does not hold is
        // not found.
        [Fact]
        public void Consolidate_CanConsolidateAnswersForTheTarget_MissingTargetIsNotFound()
        {
            Process();
            SignIn(Role.Editor);

            Assert.Equal("check-order", (string)Ok(Send(HttpMethod.Get, "consolidate/check-order"))["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "consolidate/no-such-id").Status);
        }

        // Job 11: a function that is read-only in every context is not consolidated into the target for an editor, nor
        // reported as removed.
        [Fact]
        public void Consolidate_ReadOnlySecondary_IsNotReportedRemoved()
        {
            Process();
            ApiTestHost.Item(_storage, "OT_FUNC", "check-order-copy", i => i.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All));
            SignIn(Role.Editor);

            var result = Ok(Send(HttpMethod.Put, "consolidate/check-order", new { secondaryIds = new[] { "check-order-copy" } }));

            Assert.Empty(result["removedIds"]);
        }
    }
}
