using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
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
    // The Power Platform, reporting, stereotype, API name and feature flag Web APIs, requested
    // through Web API's own pipeline over the routes RouteConfig registers (as DataApiTests does), on a storage of the
    // test's own, for a user signed in on HttpContext.User.
    public class ModelApiTests : IDisposable
    {
        // Functions (named by their name) and stereotypes with a name, and feature flags that are activated or disabled.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FEATURE_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FEATURE_IS_OBSOLETE"" DataType=""Boolean"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FEATURE_ACTIVATION"" DataType=""SelectionValue"" LanguageIndependent=""true"">
      <Values>
        <Value Key=""AVTX_FEATURE_ACTIVATION_ACTIVATED"" />
        <Value Key=""AVTX_FEATURE_ACTIVATION_DISABLED"" />
      </Values>
    </AttributeType>
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" Kind=""Name"" />
      </AttributeTypes>
    </ItemType>
    <ItemType Key=""OTX_STEREO_TYPE"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""AT_ID"" />
      </AttributeTypes>
    </ItemType>
    <ItemType Key=""OTX_FEATURE_FLAG"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""ATX_FEATURE_ID"" />
        <AttributeType Key=""ATX_FEATURE_IS_OBSOLETE"" />
        <AttributeType Key=""ATX_FEATURE_ACTIVATION"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
  <ValueTypes>
    <ValueType Key=""AVTX_FEATURE_ACTIVATION_ACTIVATED"" />
    <ValueType Key=""AVTX_FEATURE_ACTIVATION_DISABLED"" />
  </ValueTypes>
</MXML>";

        // A process facet with the full data view and the reporting view, and a stereotype facet with the full data and
        // detail views.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""FullData"" OrphansView=""FullData"" HierarchicalView=""Tree"">
      <FacetViews>
        <FacetView Key=""FullData"" Type=""Grid"" />
        <FacetView Key=""Reporting"" Type=""Grid"" />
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
    </FacetType>
    <FacetType Name=""StereoTypes"" DefaultView=""FullData"">
      <FacetViews>
        <FacetView Key=""FullData"" Type=""Grid"" />
        <FacetView Key=""Detail"" Type=""Grid"" />
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Stereotype"">
          <Mappings>
            <Mapping EntityTypeString=""OTX_STEREO_TYPE"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The views show the name.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""FullData"">
      <ContentDefinitions>
        <ContentDefinition Key=""Processes"">
          <Groups>
            <Group Key=""General"">
              <Attribute Key=""AT_NAME"" />
            </Group>
          </Groups>
        </ContentDefinition>
        <ContentDefinition Key=""StereoTypes"" />
      </ContentDefinitions>
    </ViewDefinition>
    <ViewDefinition Key=""Reporting"">
      <ContentDefinitions>
        <ContentDefinition Key=""Processes"" />
      </ContentDefinitions>
    </ViewDefinition>
    <ViewDefinition Key=""Detail"">
      <ContentDefinitions>
        <ContentDefinition Key=""StereoTypes"" />
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_ID.ApiName"">externalid</String>
  <String Key=""AttributeType.ATX_FEATURE_ID.ApiName"">featureid</String>
  <String Key=""AttributeType.ATX_FEATURE_IS_OBSOLETE.ApiName"">obsolete</String>
  <String Key=""AttributeType.ATX_FEATURE_ACTIVATION.ApiName"">activation</String>
  <String Key=""ItemType.OTX_FEATURE_FLAG.ApiName"">featureflag</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""ItemType.OTX_STEREO_TYPE.ApiName"">stereotype</String>
  <String Key=""FacetType.Processes.ApiName"">processes</String>
  <String Key=""FacetType.StereoTypes.ApiName"">stereotypes</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""ElementType.Stereotype.ApiName"">stereotype</String>
  <String Key=""FacetView.FullData.ApiName"">full</String>
  <String Key=""FacetView.Reporting.ApiName"">reporting</String>
  <String Key=""FacetView.Detail.ApiName"">detail</String>
  <String Key=""FacetView.Tree.ApiName"">tree</String>
  <String Key=""ValueType.AVTX_FEATURE_ACTIVATION_ACTIVATED.ApiName"">activated</String>
  <String Key=""ValueType.AVTX_FEATURE_ACTIVATION_DISABLED.ApiName"">disabled</String>
</Strings>";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        public ModelApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var root = Item("OT_FUNC", "root");
            _storage.UpdateHierarchy(null, root, "Processes");
            _storage.UpdateHierarchy(root, Item("OT_FUNC", "child"), "Processes");
            Item("OTX_STEREO_TYPE", "strategic");
            var feature = Item("OTX_FEATURE_FLAG", "feature");
            feature.SetAttributeValue("ATX_FEATURE_ID", CultureInfo.InvariantCulture, "NewEditor");
            feature.SetAttributeValue("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture, "AVTX_FEATURE_ACTIVATION_DISABLED");
            _storage.StoreWithDependencies(feature);

            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        private IItem Item(string type, string originKey)
        {
            var item = _storage.CreateTransientItem(ItemKind.OBJ);
            item.Type = type;
            item.OriginKey = originKey;
            item.EnsureOriginKey();
            item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, originKey);
            _storage.StoreWithDependencies(item);
            return item;
        }

        // Signs a user of the storage in, an editor or a viewer (roles add up: an editor is a viewer too).
        private void SignIn(Role role) => ApiTestHost.SignIn(_storage, _context, role);

        private static (HttpStatusCode Status, JToken Body) Send(HttpMethod method, string path, JToken body = null) =>
            ApiTestHost.SendJson(method, path, body);

        // Job 3: an editor creates a function through the Power Platform API and reads it back (v1); the children of a
        // function in the tree are listed (v2); a viewer may not create.
        [Fact]
        public void PowerPlatformApi_EditorCreatesAnElement_ItIsReadBack_ViewerMayNotCreate()
        {
            SignIn(Role.Editor);
            var element = new JObject { ["name"] = "Order", ["typeKey"] = "function" };

            var (created, createdBody) = Send(HttpMethod.Post, "v1/powerplatform/elements", element);

            Assert.True(created == HttpStatusCode.OK, createdBody?.ToString());
            var id = (string)createdBody["id"];
            var (read, readBody) = Send(HttpMethod.Get, "v1/powerplatform/elements/" + id);
            Assert.True(read == HttpStatusCode.OK, readBody?.ToString());
            Assert.Equal("Order", (string)readBody["name"]);
            var (children, childIds) = Send(HttpMethod.Get, "v2/powerplatform/elements/root/children?view=tree");
            Assert.True(children == HttpStatusCode.OK, children + " " + childIds);
            // (Children are named by their version id, which only elements of a release cycle have.)
            Assert.Single(childIds);

            SignIn(Role.Viewer);
            var (refused, reason) = Send(HttpMethod.Post, "v1/powerplatform/elements", element);
            Assert.Equal(HttpStatusCode.BadRequest, refused);
            Assert.Contains("cannot insert", (string)reason["message"]);
        }

        // Job 3: nulls asked for by one request (v1) stay out of the next one, which does not ask for them.
        [Fact]
        public void PowerPlatformApi_IncludeNullHoldsForItsRequestOnly()
        {
            SignIn(Role.Viewer);

            var (_, withNulls) = Send(HttpMethod.Get, "v1/powerplatform/elements/root?includeNull=true");
            var (read, plain) = Send(HttpMethod.Get, "v1/powerplatform/elements/root");

            Assert.Equal(JTokenType.Null, withNulls["responsibleId"]?.Type);
            Assert.True(read == HttpStatusCode.OK, plain?.ToString());
            Assert.Null(plain["responsibleId"]);
        }

        // Job 4: the reporting API gives a page of the facet's reporting view, its page size held to 1000; an id that
        // the storage does not hold is refused (the context token binder finds no facet for it).
        [Fact]
        public void ReportingApi_GivesAPage_PageSizeAtMost1000_MissingIdIsRefused()
        {
            SignIn(Role.Viewer);

            var (status, page) = Send(HttpMethod.Get, "v1/reporting?facet=processes&view=reporting&page=1&pageSize=5000");

            Assert.True(status == HttpStatusCode.OK, page?.ToString());
            Assert.Equal("reporting", (string)page["view"]);
            Assert.Equal(1000, (int)page.SelectToken("$..pageSize"));
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "v1/reporting/no-such-id").Status);
        }

        // Job 4: with the feature that enables version ids for non-releasable elements on, a function (no release cycle,
        // so no versions) is its own version: its version id is its id.
        [Fact]
        public void ReportingApi_VersionIdFeatureOn_NonReleasableElementIsItsOwnVersion()
        {
            var feature = Item("OTX_FEATURE_FLAG", "version-ids");
            feature.SetAttributeValue("ATX_FEATURE_ID", CultureInfo.InvariantCulture, "EnableVersionIdForNonReleasableElementsFeature");
            feature.SetAttributeValue("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture, "AVTX_FEATURE_ACTIVATION_ACTIVATED");
            _storage.StoreWithDependencies(feature);
            SignIn(Role.Viewer);

            var (status, element) = Send(HttpMethod.Get, "v1/reporting/root");

            Assert.True(status == HttpStatusCode.OK, element?.ToString());
            Assert.Equal("root", (string)element.SelectToken("$..values[0].versionId"));
        }

        // Job 5: the stereotypes API lists the stereotypes and the API name API the localized API names; a stereotype
        // id that the storage does not hold is not found.
        [Fact]
        public void StereotypesAndApiNames_AreListed_UnknownStereotypeIsNotFound()
        {
            SignIn(Role.Viewer);

            var (listed, stereotypes) = Send(HttpMethod.Get, "v1/stereotypes?facet=stereotypes");
            var (named, apiNames) = Send(HttpMethod.Get, "v1/apiname");

            Assert.True(listed == HttpStatusCode.OK, stereotypes?.ToString());
            Assert.Equal("strategic", (string)stereotypes.SelectToken("$..values[0].id"));
            Assert.True(named == HttpStatusCode.OK, apiNames?.ToString());
            Assert.Contains("processes", apiNames.SelectTokens("$.values[*].key").Select(t => (string)t));
            var (missing, reason) = Send(HttpMethod.Get, "v1/stereotypes/no-such-id");
            Assert.True(missing == HttpStatusCode.NotFound, reason?.ToString());
        }

        // Job 5: the stereotypes API deletes a stereotype; the id of an element that is no stereotype is not found and
        // the element stays.
        [Fact]
        public void StereotypesApi_DeletesAStereotype_OtherElementIsNotFound()
        {
            SignIn(Role.Editor);
            var stereotype = Item("OTX_STEREO_TYPE", Guid.NewGuid().ToString()).OriginKey;
            var function = Item("OT_FUNC", Guid.NewGuid().ToString()).OriginKey;

            var (kept, reason) = Send(HttpMethod.Delete, "v1/stereotypes/" + function);
            var (deleted, _) = Send(HttpMethod.Delete, "v1/stereotypes/" + stereotype);

            Assert.True(kept == HttpStatusCode.NotFound, kept + " " + reason);
            Assert.NotNull(_storage.LoadByOriginKey<IItem>(function));
            Assert.Equal(HttpStatusCode.NoContent, deleted);
            Assert.Null(_storage.LoadByOriginKey<IItem>(stereotype));
        }

        // Job 6: a feature flag is listed with its state and activated by a POST; a POST without flags is refused.
        [Fact]
        public void FeatureFlags_AreListedAndActivated_EmptyChangeIsRefused()
        {
            SignIn(Role.Editor);

            var (listed, flags) = Send(HttpMethod.Get, "v1/featureflags");
            var (changed, changedFlags) = Send(HttpMethod.Post, "v1/featureflags", new JArray(new JObject { ["id"] = "NewEditor", ["state"] = "activated" }));

            Assert.True(listed == HttpStatusCode.OK, flags?.ToString());
            Assert.Equal("disabled", (string)flags.SelectToken("$..values[?(@.id == 'NewEditor')].state"));
            Assert.True(changed == HttpStatusCode.OK, changedFlags?.ToString());
            Assert.Equal("activated", (string)changedFlags.SelectToken("$..values[?(@.id == 'NewEditor')].state"));
            Assert.Contains("NewEditor", _context.ActivatedFeatures);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "v1/featureflags", new JArray()).Status);
        }
    }
}
