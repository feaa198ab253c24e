/*
 * Tests the rule model (facet types, facet views and element types) and the contexts, data
 * sources, widgets and actions built on it. The first tests need no storage: they read only the
 * deserialized RULE_SET or static StorageAttributes methods. The other tests seed a temporary
 * memory storage through ProcessStorage, StorageWithUsersFacet or inline setup, adding items and
 * connections through Item and Connect. They then open a FixedContext inside a current-thread
 * context and register an IContextService fixed to that context and one role. Next they build a
 * ContextToken for the system user on the Processes facet and call the code under test on proxies
 * loaded by origin key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BehaviourProviders.Widgets;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each Fact, and the class keeps no instance state, only the
    /// RULE_SET constant and static helpers, so no test reads what another one wrote.
    /// </summary>
    public class RulesModelTests
    {
        // A rule set as the storages keep it: the process facet opens its element type in the diagram view,
        // which only editors may use; the facet itself opens in the grid.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
        <FacetView Key=""Diagram"" Type=""Diagram"">
          <RoleFilters>
            <RoleFilter Role=""Editor"" />
          </RoleFilters>
        </FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Process"" DefaultView=""Diagram"">
          <Mappings>
            <Mapping EntityTypeString=""MT_PROCESS"" Type=""Diagram"" />
          </Mappings>
        </ElementType>
        <ElementType Name=""Role"">
          <Mappings>
            <Mapping EntityTypeString=""OT_ROLE"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        /// <summary>
        /// Gives each caller a fresh RuleSet from RULE_SET, so a test cannot change the rule set
        /// another test reads.
        /// </summary>
        private static RuleSet LoadRuleSet()
        {
            var ruleSet = (RuleSet)new DotNetFrameworkXmlSerializer().Deserialize(RULE_SET, typeof(RuleSet));
            // Called before the rule set is handed out; the tests then read views such as
            // DefaultView.Key and their role filters through it.
            ruleSet.Initialize();
            return ruleSet;
        }

        [Fact]
        public void ElementType_OpensInItsFacetView_WhichTheRoleMayUse()
        {
            // GetElementType is looked up by the mapping's EntityTypeString, not by the element
            // type's Name; the Name is checked on the next line.
            var process = LoadRuleSet().GetElementType("MT_PROCESS");

            Assert.Equal("Process", process.Name);
            // Process sets DefaultView="Diagram" itself, so its view is the facet's Diagram view.
            // That view's only RoleFilter is Editor, so an editor passes and a viewer does not.
            Assert.Equal("Diagram", process.DefaultView.Key);
            Assert.True(process.DefaultView.IsValidByRoles(Role.Editor));
            Assert.False(process.DefaultView.IsValidByRoles(Role.Viewer));
        }

        [Fact]
        public void ElementType_WithoutOwnView_OpensInTheFacetsDefaultView()
        {
            var role = LoadRuleSet().GetElementType("OT_ROLE");

            // Role sets no DefaultView, so it gets the facet's DefaultView "Grid". Grid has no
            // RoleFilters, so even a viewer may use it.
            Assert.Equal("Grid", role.DefaultView.Key);
            Assert.True(role.DefaultView.IsValidByRoles(Role.Viewer));
        }

        [Fact]
        public void DetectFromRole_GivesEditorsTheInProcessVersion_AndViewersTheReleasedOne()
        {
            // DetectFromRole is resolved by the caller's role: an editor gets
            // LastInProcessOrReleased and a viewer gets Released.
            Assert.Equal(LastVersionStrategy.LastInProcessOrReleased, StorageAttributes.GetDetectedLastVersionStrategy(Role.Editor, LastVersionStrategy.DetectFromRole));
            Assert.Equal(LastVersionStrategy.Released, StorageAttributes.GetDetectedLastVersionStrategy(Role.Viewer, LastVersionStrategy.DetectFromRole));
            // The overload that takes only a role must give the same attribute as a viewer asking
            // with Released.
            Assert.Equal(StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Viewer, LastVersionStrategy.Released),
                         StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Unknown));
            // An editor with RelatedDetectFromRole must get the same attribute as a viewer with
            // ReleasedOrLastInProcess.
            Assert.Equal(StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Viewer, LastVersionStrategy.ReleasedOrLastInProcess),
                         StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Editor, LastVersionStrategy.RelatedDetectFromRole));
        }

        [Fact]
        public void LatestVersionAttribute_OfAStrategyWithoutOne_IsRefused()
        {
            // Exclude maps to no latest-version attribute, so asking for one must throw
            // ArgumentOutOfRangeException rather than return a value.
            Assert.Throws<ArgumentOutOfRangeException>(() => StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Editor, LastVersionStrategy.Exclude));
        }

        // A connected-items context of a function lists, as the details view shows it, the units connected to
        // it through an execution connection, not a unit connected only to another function. A transitive
        // context of the function, which has no versions, lists the functions that share its unit.
        [Fact]
        public void RelatedContext_ListsTheConnectedItemsOfAProxy()
        {
            // The Users facet is added because the contexts read the user's scope filters from it.
            var storage = StorageWithUsersFacet();
            var function = Item(storage, "f", "OT_FUNC");
            // Worked setup: f connects to org-a through c-a, f-other connects to org-b through
            // c-b, and f-same-unit connects to org-a through c-c. All three connections are of
            // type CT_EXEC_1, as Connect creates them.
            Connect(storage, function, Item(storage, "org-a", "OT_ORG"), "c-a");
            Connect(storage, Item(storage, "f-other", "OT_FUNC"), Item(storage, "org-b", "OT_ORG"), "c-b");
            // org-a is reloaded by origin key rather than created again, so f-same-unit connects
            // to the same unit as f and no second item keyed org-a is stored.
            Connect(storage, Item(storage, "f-same-unit", "OT_FUNC"), storage.LoadByOriginKey<IItem>("org-a"), "c-c");

            // The thread context is opened before the FixedContext and is disposed after it,
            // because nested using blocks dispose in reverse order.
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // Registered inside the context's scope so that code looking up IContextService
                // through the service locator sees this context and the Administrator role.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var facet = context.Facets["Processes"];
                // The token fixes the role, the user (the storage's system user), the facet and
                // the facet's default view that the contexts below evaluate against.
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView);
                var configuration = new ConnectedItemsContext { Location = ConnectedItemsContext.ShapeLocation.None };
                configuration.OrderedRelatedFilters.Add(new RelatedFilter { Key = "OT_ORG" });
                configuration.OrderedRelationFilters.Add(new TypeRef { Key = "CT_EXEC_1" });
                var proxy = ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("f"));

                // Of f's CT_EXEC_1 connections only c-a leads to an OT_ORG, so the result is
                // org-a. org-b is reached only from f-other and is not listed.
                var related = new RelatedContext(configuration, proxy, token).ItemsSource.Select(a => a.EntityOriginKey);

                Assert.Equal(new[] { "org-a" }, related);

                // The relation filter OT_ORG names the unit in the middle, and the related filter
                // OT_FUNC names what is reached beyond it. From f through org-a, this reaches
                // f-same-unit; f-other hangs on org-b and is not reached.
                var transitive = new TransitiveConnectedItemsContext { GroupBy = TransitiveConnectedItemsContext.GroupMode.RelationEntity };
                transitive.OrderedRelationFilters.Add(new TypeRef { Key = "OT_ORG" });
                transitive.OrderedRelatedFilters.Add(new RelatedFilter { Key = "OT_FUNC" });

                var sharingTheUnit = transitive.Get(token, proxy).Select(p => p.OriginKey);

                // f itself is expected to be missing even though it also hangs on org-a: only the
                // other function sharing the unit is listed.
                Assert.Equal(new[] { "f-same-unit" }, sharingTheUnit);
            }
        }

        // A displayed-items context of a process diagram: removing one of its functions deletes that function's shape,
        // not the shapes of the other functions on the diagram.
        [Fact]
        public void DisplayedItems_RemovingAnItem_DeletesOnlyItsShape()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // A new Guid as identity gives this temporary storage a name of its own for each run.
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            // Configure gives the storage its configuration, including the rule set with the
            // Processes facet that the context opens below.
            StorageConfiguration.Configure(storage);
            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MT_PROCESS";
            diagram.OriginKey = "p";
            // Each pass stores the diagram again together with the new shape, so after the loop
            // diagram p holds one ST_FUNC shape each for f-kept and f-removed.
            foreach (var originKey in new[] { "f-kept", "f-removed" })
            {
                var shape = storage.CreateTransientShape();
                shape.Type = "ST_FUNC";
                shape.Item = Item(storage, originKey, "OT_FUNC");
                // The shape gets no explicit key, so EnsureOriginKey supplies one before it is
                // stored.
                shape.EnsureOriginKey();
                shape.Diagram = diagram;
                storage.StoreWithDependencies(new List<IStorable> { diagram, shape });
            }

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var facet = context.Facets["Processes"];
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView);
                var configuration = new DisplayedItemsContext();

                // The diagram and the item to remove are both passed as proxies of this context;
                // only f-removed is named.
                configuration.Remove(token, ProxyBase.Get(context, context.Storage.LoadByOriginKey<IDiagram>("p")), ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("f-removed")));

                // The diagram is reloaded from storage, so the assertion checks what was stored,
                // not a cached object. Only the f-kept shape must remain.
                Assert.Equal(new[] { "f-kept" }, storage.LoadByOriginKey<IDiagram>("p").GetShapes().Select(s => s.Item.OriginKey));
            }
        }

        // Updating the non-localized data of a process under no release cycle, so no variant in process: the release behaviour
        // updates nothing, and the action reports an error, not success.
        [Fact]
        public void UpdateNonLocalized_WhatTheReleaseBehaviourCannotUpdate_IsAnError()
        {
            // A grid view over OT_PROCESS items; the storage configures no release cycle, so the
            // process has no variant in process.
            var storage = ProcessStorage(FacetViewType.Grid);
            Item(storage, "p", "OT_PROCESS");

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // EditorToken also initializes the view's data source, which the action reaches
                // through the selection's token.
                var token = EditorToken(context);

                // The selection names p by origin key, and null stands for no dialog result.
                var result = new UpdateNonLocalizedAction().Execute(new FacetViewSelection(token, "p"), null);

                Assert.Equal(OperationResultType.Error, result.Type);
            }
        }

        // Copying an edit dialog's connected items onto its function: the dialog connects the function to itself, which the
        // function's context refuses to add, and the copy reports that failure instead of success.
        [Fact]
        public void CopyProperties_ARelatedItemThatCannotBeAdded_IsReported()
        {
            // The storage is set up as for the related-context test above, so the connected-items
            // context has its Users facet.
            var storage = StorageWithUsersFacet();
            var function = Item(storage, "f", "OT_FUNC");
            // f-dialog is connected to f, so the dialog's related OT_FUNC items contain f itself;
            // copying them onto f would connect f to f.
            Connect(storage, Item(storage, "f-dialog", "OT_FUNC"), function, "c-self");

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var facet = context.Facets["Processes"];
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView);
                var configuration = new ConnectedItemsContext { Key = "connected", Location = ConnectedItemsContext.ShapeLocation.None };
                configuration.OrderedRelatedFilters.Add(new RelatedFilter { Key = "OT_FUNC" });
                configuration.OrderedRelationFilters.Add(new TypeRef { Key = "CT_EXEC_1" });
                // Maps the configuration to a property whose factory builds a RelatedContext for a
                // proxy and token. CopyProperties reaches both the dialog's and the element's
                // related items through this factory.
                var properties = new Dictionary<GroupItem, FacetViewProperty> { [configuration] = new FacetViewProperty(configuration, (p, t) => new RelatedContext(configuration, p, t)) };

                // Copies from f-dialog onto f; CopyingAction passes the same token and properties
                // for both sides.
                var result = new CopyingAction().CopyProperties(ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("f")), ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("f-dialog")), token, properties);

                // The refused self-connection must surface as Warning rather than success.
                Assert.Equal(OperationResultType.Warning, result.Type);
            }
        }

        // The fields of a process in a grid: an editor may edit a field not flagged always editable, as he may edit the
        // process; a viewer, for whom the process is read-only, may still edit a field flagged always editable, since he
        // holds the permission to edit the process.
        [Fact]
        public void Field_IsEditableAsItsElement_AlwaysEditableOneAlsoWhereTheElementIsReadOnly()
        {
            var storage = ProcessStorage(FacetViewType.Grid);
            Item(storage, "p", "OT_PROCESS");

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                var editor = EditorToken(context);
                var dataSource = editor.FacetView.DataSource;
                // Same user, facet and view as the editor, with only the role changed, so the
                // differences below come from the role alone.
                var viewer = new ContextToken(context, Role.Viewer, editor.User, editor.Facet, editor.FacetView);
                var proxy = ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("p"));

                // The five checks go from the element itself to AT_NAME without the flag and then
                // with IsAlwaysEditable. For a viewer the flag alone turns read-only into
                // editable.
                Assert.False(dataSource.IsReadOnly(editor, proxy));
                Assert.False(dataSource.IsReadOnly(editor, proxy, new Base.Framework.FrameworkServices.Configuration.Attribute { Key = "AT_NAME" }));
                Assert.True(dataSource.IsReadOnly(viewer, proxy));
                Assert.True(dataSource.IsReadOnly(viewer, proxy, new Base.Framework.FrameworkServices.Configuration.Attribute { Key = "AT_NAME" }));
                Assert.False(dataSource.IsReadOnly(viewer, proxy, new Base.Framework.FrameworkServices.Configuration.Attribute { Key = "AT_NAME", IsAlwaysEditable = true }));
            }
        }

        // A page of the children of a process in the processes' tree: the first page of two holds two of its three
        // sub-processes, the second page the third.
        [Fact]
        public void ChildProxies_AreReadOneRequestedPageAtATime()
        {
            // A TreeList view, so the data source serves children of a proxy as well as top-level
            // proxies.
            var storage = ProcessStorage(FacetViewType.TreeList);
            var parent = Item(storage, "p", "OT_PROCESS");
            // A null parent puts p at the top of the Processes hierarchy; the loop then hangs p1,
            // p2 and p3 under it.
            storage.UpdateHierarchy(null, parent, "Processes");
            foreach (var child in new[] { "p1", "p2", "p3" })
            {
                storage.UpdateHierarchy(parent, Item(storage, child, "OT_PROCESS"), "Processes");
            }

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                var token = EditorToken(context);
                var dataSource = token.FacetView.DataSource;
                // The parent is fetched through the data source by origin key, as the tree would
                // request it.
                var proxy = dataSource.GetProxy(token, "p");

                // Pages count from 1. With three children and PageSize 2, page 1 holds two proxies
                // and page 2 holds the remaining one.
                Assert.Equal(2, dataSource.GetProxies(token, proxy, new Paging { Page = 1, PageSize = 2 }).Count());
                Assert.Single(dataSource.GetProxies(token, proxy, new Paging { Page = 2, PageSize = 2 }));
            }
        }

        // A list widget whose limit is not set lists every entry of its stored links and of its free text, as a facet view's
        // list does: a limit of 0 is no limit.
        [Fact]
        public void ListWidget_WithoutALimit_ListsEveryLinkAndLine()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            var links = new LinksValue();
            links.AddLink("Handbook", "http://127.0.0.1/handbook");
            links.AddLink("Glossary", "http://127.0.0.1/glossary");
            var linkList = Item(storage, "links", "OTX_WIDGET_LIST");
            // ATX_WIDGET_LIST_TYPE chooses which attribute is read: the LINK type reads
            // ATX_WIDGET_LIST_LINK_LIST, and the CUSTOM type reads ATX_WIDGET_LIST_CUSTOM_LIST.
            linkList.SetAttributeValue("ATX_WIDGET_LIST_TYPE", CultureInfo.InvariantCulture, "AVTX_WIDGET_LIST_TYPE_LINK");
            linkList.SetAttributeValue("ATX_WIDGET_LIST_LINK_LIST", CultureInfo.InvariantCulture, links);
            var custom = Item(storage, "custom", "OTX_WIDGET_LIST");
            custom.SetAttributeValue("ATX_WIDGET_LIST_TYPE", CultureInfo.InvariantCulture, "AVTX_WIDGET_LIST_TYPE_CUSTOM");
            // The free text holds three lines separated by CRLF, and each line is expected to
            // become one entry with that line as its title.
            custom.SetAttributeValue("ATX_WIDGET_LIST_CUSTOM_LIST", CultureInfo.InvariantCulture, "Plan\r\nDo\r\nCheck");
            // Neither item gets a limit attribute, so the provider runs with its limit unset.
            storage.StoreWithDependencies(new List<IStorable> { linkList, custom });

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // A viewer is enough to read widget data.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Viewer));
                var facet = context.Facets["Processes"];
                var selection = new FacetViewSelection(new ContextToken(context, Role.Viewer, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView), null);
                // Loads the widget item by key, asks the provider for its data on the viewer's
                // selection and returns the entries' titles in order.
                IEnumerable<string> Titles(string originKey) =>
                    ((ListWidgetData)new ListWidgetProvider().GetData(ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>(originKey)), selection).Data).Data.Links.Select(l => l.Title);

                // Both links appear in the order they were added, and all three lines appear, none
                // cut off.
                Assert.Equal(new[] { "Handbook", "Glossary" }, Titles("links"));
                Assert.Equal(new[] { "Plan", "Do", "Check" }, Titles("custom"));
            }
        }

        // The subscriptions and the favorites of a user are links drawn as shapes in the user's link diagrams: by default
        // (GroupBy None) they are listed flat, grouped under their diagram only when GroupBy asks for it.
        [Fact]
        public void SubscriptionsAndFavorites_GroupByDiagram_OnlyWhenConfigured()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            // The configured rule set is extended rather than replaced; the Links element type
            // maps MT_LINKS diagrams into the first facet type.
            var ruleSet = storage.GetObject<RuleSet>();
            var links = new ElementType { Name = "Links" };
            links.OrderedMappings.Add(new ElementMapping { EntityTypeString = "MT_LINKS", Type = ElementMappingType.Diagram });
            ruleSet.OrderedFacetTypes.First().OrderedElementTypes.Add(links);
            // The changed rule set is written back, so the context opened below reads it.
            storage.SetObject(ruleSet);
            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MT_LINKS";
            diagram.OriginKey = "links";
            var shape = storage.CreateTransientShape();
            shape.Type = "ST_LINK";
            shape.Item = Item(storage, "link", "OT_LINK");
            // The shape gets a fixed key, so the test can load it by key and make it the proxy
            // passed to the contexts.
            shape.OriginKey = "link-shape";
            shape.Diagram = diagram;
            storage.StoreWithDependencies(new List<IStorable> { diagram, shape });

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var facet = context.Facets["Processes"];
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView);
                // The proxy is of the shape, not of the OT_LINK item it draws.
                var link = ProxyBase.Get(context, context.Storage.LoadByOriginKey<IShape>("link-shape"));

                // With GroupBy at its default, no groups are expected for the link.
                Assert.Empty(new SubscriptionsContext().GetRelatedGroups(token, null, link));
                Assert.Empty(new FavoritesContext().GetRelatedGroups(token, null, link));
                // With GroupBy Diagram there is exactly one group, and its proxy is the diagram
                // "links" that holds the shape.
                Assert.Equal("links", ((ProxyBasedRelatedGroup)new SubscriptionsContext { GroupBy = SubscriptionsContext.GroupMode.Diagram }.GetRelatedGroups(token, null, link).Single()).Proxy.OriginKey);
                Assert.Equal("links", ((ProxyBasedRelatedGroup)new FavoritesContext { GroupBy = FavoritesContext.GroupMode.Diagram }.GetRelatedGroups(token, null, link).Single()).Proxy.OriginKey);
            }
        }

        // A diagram-shapes and a table editor view of processes drawn as process or as value chain diagrams: each offers
        // a function's structure-building shape for insertion on either diagram type, not only on the primary one.
        [Fact]
        public void DiagramShapes_OfferInsertableShapes_OnEachDiagramTypeOfAnElementType()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            var serializer = new DotNetFrameworkXmlSerializer();
            // The method defines OT_FUNC with a different structure-building shape on each of the
            // two diagram types: ST_FUNC on MT_EEPC and ST_VAC_FUNC on MT_VAC.
            storage.SetMethod((Method)serializer.Deserialize(@"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <DiagramTypes><DiagramType Key=""MT_EEPC"" /><DiagramType Key=""MT_VAC"" /></DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <DiagramMapping DiagramKey=""MT_EEPC""><Shape Key=""ST_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping>
      <DiagramMapping DiagramKey=""MT_VAC""><Shape Key=""ST_VAC_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping>
    </ItemType>
  </ItemTypes>
  <ShapeTypes><ShapeType Key=""ST_FUNC"" /><ShapeType Key=""ST_VAC_FUNC"" /></ShapeTypes>
</MXML>", typeof(Method)));
            // Two views over the same facet with different data sources. Process maps to both
            // diagram types, and neither mapping is singled out.
            var ruleSet = (RuleSet)serializer.Deserialize(@"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""Shapes"">
      <FacetViews>
        <FacetView Key=""Shapes"" Type=""TreeList""><DataSource Implementation=""DiagramShapesDataSource"" /></FacetView>
        <FacetView Key=""Table"" Type=""Grid""><DataSource Implementation=""TableEditorDataSource"" /></FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Process"">
          <Mappings>
            <Mapping EntityTypeString=""MT_EEPC"" Type=""Diagram"" />
            <Mapping EntityTypeString=""MT_VAC"" Type=""Diagram"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>", typeof(RuleSet));
            storage.SetObject(ruleSet);
            // An empty Views object is stored next to the rule set, as ProcessStorage also does.
            storage.SetObject(new Views());

            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var facet = context.Facets["Processes"];
                // Each view gets its own token and is initialized before it is asked, since the
                // loop covers both data sources with the same expectations.
                foreach (var view in facet.Type.OrderedFacetViews)
                {
                    var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facet, view);
                    view.DataSource.Initialize(context, view);

                    // The result is keyed by diagram type, and each key lists the shape types that
                    // may be inserted on that diagram type.
                    var types = view.DataSource.GetInsertableStaticTypes(token);

                    // The MT_VAC check on the next line must pass as well as this MT_EEPC one, so
                    // the secondary mapping is served too.
                    Assert.Equal(new[] { "ST_FUNC" }, types["MT_EEPC"].Select(t => t.Key));
                    Assert.Equal(new[] { "ST_VAC_FUNC" }, types["MT_VAC"].Select(t => t.Key));
                }
            }
        }

        // A memory storage whose processes facet lists processes (OT_PROCESS items) in its one view, of the given type.
        private static IStorage ProcessStorage(FacetViewType viewType)
        {
            // Registering the memory provider lets LoadStorage find it by its name.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            // The method defines only the OT_PROCESS item type, which the Process element maps to
            // below.
            storage.SetMethod((Method)new DotNetFrameworkXmlSerializer().Deserialize(@"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <ItemTypes><ItemType Key=""OT_PROCESS"" Kind=""OBJ"" /></ItemTypes>
</MXML>", typeof(Method)));
            // The configured rule set must hold at least one facet type with at least one view;
            // First() throws on an empty sequence.
            var ruleSet = storage.GetObject<RuleSet>();
            var process = new ElementType { Name = "Process" };
            process.OrderedMappings.Add(new ElementMapping { EntityTypeString = "OT_PROCESS", Type = ElementMappingType.Item });
            ruleSet.OrderedFacetTypes.First().OrderedElementTypes.Add(process);
            // Only the first view's Type is changed, so a test chooses between Grid and TreeList
            // behaviour without adding a view.
            ruleSet.OrderedFacetTypes.First().OrderedFacetViews.First().Type = viewType;
            storage.SetObject(ruleSet);
            storage.SetObject(new Views());
            return storage;
        }

        // The system user as an editor of the processes facet's view, its data source initialized.
        private static ContextToken EditorToken(FixedContext context)
        {
            // The service is registered before the data source is initialized and the token is
            // built, so both see the Editor role.
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Editor));
            var facet = context.Facets["Processes"];
            // The default view's data source is initialized here, so callers can use
            // token.FacetView.DataSource right away.
            facet.DefaultFacetView.DataSource.Initialize(context, facet.DefaultFacetView);
            return new ContextToken(context, Role.Editor, context.Storage.GetSystemUser(), facet, facet.DefaultFacetView);
        }

        // The editing actions' copy of a dialog's values onto the element, on one token for both.
        private sealed class CopyingAction : ValidatingViewContentActionBase
        {
            /// <summary>
            /// Only CopyProperties is used by the tests; both abstract members throw if anything
            /// calls them.
            /// </summary>
            public override OperationDataResult<bool> CanExecute(FacetViewSelection selection) => throw new NotSupportedException();

            public override OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult) => throw new NotSupportedException();

            /// <summary>
            /// Passes one token and one property map as both the element's and the dialog's, and
            /// discards the out value.
            /// </summary>
            public OperationResult CopyProperties(ProxyBase proxy, ProxyBase dialogProxy, ContextToken token, Dictionary<GroupItem, FacetViewProperty> properties)
                => CopyProperties(proxy, token, properties, dialogProxy, token, properties, out _);
        }

        // A temporary memory storage that holds, as the program's rule sets do, a Users facet, where the user's scope
        // filters are read.
        private static IStorage StorageWithUsersFacet()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            // The Users facet is appended to the configured rule set with a single grid view keyed
            // Users.
            var ruleSet = storage.GetObject<RuleSet>();
            var users = new FacetType { Name = "Users" };
            users.OrderedFacetViews.Add(new FacetView { Key = "Users", Type = FacetViewType.Grid });
            ruleSet.OrderedFacetTypes.Add(users);
            storage.SetObject(ruleSet);
            var strings = storage.GetObject<Strings>(CultureInfo.InvariantCulture.TwoLetterISOLanguageName);
            // The facet's text key with the suffix ".ApiName" gets the text "users" in the
            // invariant culture's string table.
            strings.TryAddString(users.TextKey + ".ApiName", "users");
            // The string table is written back under the same language name it was read from, so
            // the added text is stored.
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, strings);
            return storage;
        }

        /// <summary>
        /// Creates an item of the given kind, sets its type and origin key and stores it at once.
        /// Callers can therefore reload it by that key; kind defaults to OBJ.
        /// </summary>
        private static IItem Item(IStorage storage, string originKey, string type, ItemKind kind = ItemKind.OBJ)
        {
            var item = storage.CreateTransientItem(kind);
            item.Type = type;
            item.OriginKey = originKey;
            storage.StoreWithDependencies(item);
            return item;
        }

        /// <summary>
        /// Builds a CT_EXEC_1 connection item of kind CXN with the given origin key, running from
        /// source to target.
        /// </summary>
        private static void Connect(IStorage storage, IItem source, IItem target, string originKey)
        {
            var connection = Item(storage, originKey, "CT_EXEC_1", ItemKind.CXN);
            connection.AddSourceItem(source);
            connection.AddTargetItem(target);
            // The connection is stored together with both of its ends in a single
            // StoreWithDependencies call.
            storage.StoreWithDependencies(new List<IStorable> { connection, source, target });
        }
    }
}
