using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Services;
using Xunit;

namespace Evvitor.Tests
{
    // Distribution between two tenants made from the shipped standard template, a primary and its secondary, each
    // served on a listener of its own at 127.0.0.1 (TenantListener); they are connected by the program's handshake.
    public class DistributionTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "distribution-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _collection = "c" + Guid.NewGuid().ToString("N");
        private readonly TemplateStorageSelection _selection = new TemplateStorageSelection();
        private readonly IDisposable _thread;
        private readonly Action _restoreSysAdmin;
        private readonly Action _restoreBinders;
        private readonly StorageContext _primary;
        private readonly StorageContext _secondary;
        private readonly TenantListener _primaryHost;
        private readonly TenantListener _secondaryHost;

        // The system administration storage, a collection and its two tenants, made by the selection service as in
        // TemplatesTests (the services as ServicesConfig and the base plugin register them at start); each tenant served.
        public DistributionTests()
        {
            Directory.CreateDirectory(_folder);
            _thread = ThreadManager.CreateCurrentThreadContext();
            TemplatesTests.RegisterStartServices(_selection);
            _restoreSysAdmin = TestHost.KeepSysAdminContext();
            Assert.True(_selection.TryCreateSysAdmin(out _));
            _selection.CreateStorageCollection(WebApplication.SysAdminApplication.StorageContext, _collection, "pool");
            var collection = (StorageCollectionContext)WebApplication.GetWebApplication(_collection, "_admin").StorageContext;
            _selection.CreateStorage(collection, "primary", "pool");
            _selection.CreateStorage(collection, "secondary", "pool");
            _primary = (StorageContext)WebApplication.GetWebApplication(_collection, "primary").StorageContext;
            _secondary = (StorageContext)WebApplication.GetWebApplication(_collection, "secondary").StorageContext;
            _restoreBinders = TenantListener.RegisterBinders();
            _primaryHost = new TenantListener(_collection, "primary");
            _secondaryHost = new TenantListener(_collection, "secondary");
        }

        public void Dispose()
        {
            _primaryHost.Dispose();
            _secondaryHost.Dispose();
            _restoreBinders();
            System.Web.HttpContext.Current = null;
            _restoreSysAdmin();
            StorageCollectionMetaData.TryRemove(_collection, out _);
            _thread.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The program's handshake, each action called as its release-cycle transition calls it, in a request of the
        // tenant's user: the primary's new OTX_SLAVE_STORAGE item, naming the secondary's address, asks it for a
        // connection (DistributionToConnectionRequestingAction); the OTX_MASTER_STORAGE item that the secondary made for
        // it accepts (DistributionToConnectionAcceptedAction). Both are then left established, as the transitions leave
        // them. The primary's and the secondary's connection items.
        internal (IItem Slave, IItem Master) Connect()
        {
            var slave = _primary.Storage.CreateTransientItem(ItemKind.OBJ);
            slave.Type = "OTX_SLAVE_STORAGE";
            slave.EnsureOriginKey();
            slave.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, _secondaryHost.Url);
            _primary.Storage.StoreWithDependencies(slave);
            _primaryHost.SignIn(_primary, _primary.Storage.GetSystemUser());
            Assert.True(new DistributionToConnectionRequestingAction().Execute(_primary, slave, null, _primary.Storage.GetSystemUser(), null));

            var master = _secondary.Storage.FindEntities<IItem>(null, new[] { "OTX_MASTER_STORAGE" }, null).Single();
            _secondaryHost.SignIn(_secondary, _secondary.Storage.GetSystemUser());
            Assert.True(new DistributionToConnectionAcceptedAction().Execute(_secondary, master, null, _secondary.Storage.GetSystemUser(), null));
            foreach (var connection in new[] { slave, master })
            {
                connection.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_CONNECTION_ESTABLISHED");
            }
            System.Web.HttpContext.Current = null;
            return (slave, master);
        }

        // Job A, the pull: when the secondary runs DistributionImporter against its primary, the primary's process (a BPMN
        // import: its diagram, shapes and items) arrives on the secondary read-only, owned by the connection and not
        // deletable, and a shape removed on the primary goes at the next pull; a token that no connection holds is refused.
        [Fact]
        public void Pull_ThePrimarysProcessArrivesReadOnly_UnknownTokenIsRefused()
        {
            var (_, master) = Connect();
            TemplatesTests.Import(_primary, _folder);

            var log = new TaskEventLog(null);
            Assert.True(Pull(master, log), log.GetLog());

            var diagram = _secondary.Storage.FindEntities<IDiagram>(typeStringFilter: new[] { "MTX_SUB_PROCESS" }, permissionType: PermissionType.None).Single();
            var shapes = diagram.GetShapes().ToList();
            Assert.Equal(new[] { "OTX_EV_END", "OTX_EV_START", "OT_FUNC" }, shapes.Where(s => s.Item.Kind != ItemKind.CXN).Select(s => s.Item.Type).OrderBy(t => t, StringComparer.Ordinal));
            foreach (var entity in shapes.Select(s => s.Item).Concat<IEntity>(shapes).Append(diagram))
            {
                Assert.Equal(ReadOnlyContext.All, entity.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context"));
                Assert.Equal(master.OriginKey, entity.GetAttributeValue<string>("application/x-attribute.connection-master-entity"));
                Assert.True(entity.GetAttributeValue<bool>("application/x-attribute.is-not-deletable"));
            }
            // A second pull after the task's shape was removed on the primary removes it on the secondary.
            var task = _primary.Storage.FindEntities<IShape>(permissionType: PermissionType.None).First(s => s.Item.Type == "OT_FUNC");
            var taskKey = task.OriginKey;
            _primary.Storage.Delete(task.PrimaryKey);
            Assert.True(Pull(master, log), log.GetLog());
            Assert.DoesNotContain(diagram.GetShapes(), s => s.OriginKey == taskKey);
            Assert.Contains(diagram.GetShapes(), s => s.Item.Type == "OTX_EV_START");

            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent { { new StringContent("no-such-token"), "evvitor-distribution-token" } })
            {
                Assert.Equal(HttpStatusCode.Forbidden, client.PostAsync(_primaryHost.Url + "_api/v1/distribution/secondary/distribute", form).Result.StatusCode);
            }
        }

        // The secondary runs DistributionImporter against the primary of its connection (master-token, the primary's
        // token), as its automation runs the tasks (and its distribution API those that a primary sends), as its system
        // user.
        private bool Pull(IItem master, IEventLog log)
        {
            var tasks = new Tasks();
            tasks.Plugins.Add(new Importer
            {
                Name = "DistributionImporter",
                FacetName = "Processes",
                FacetViewName = "TreeList",
                Settings = new[] { new KeyValuePluginSetting { Name = "master-token", Value = master.GetAttributeValue<string>(StorageAttributes.CONNECTION_SOURCE_TOKEN) } }
            });
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService("SYSTEM", _secondary.Storage.GetSystemUser()));
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(_secondary, () => Role.Administrator));
            string folder = null;
            return tasks.Run(_secondary, ref folder, (log, new ReportLog()), new AutomationRunOptions());
        }

        // Job B, the push: StartDistributionAction on the primary's established connection to its secondary, run as a
        // view's content action is (CanExecute, then Execute), has the secondary run DistributionImporter against the
        // primary; the primary's process arrives there read-only, and the connection's is-executing flag is cleared.
        [Fact]
        public void Push_ThePrimarysProcessArrivesReadOnly_TheConnectionIsFreedAgain()
        {
            var (slave, _) = Connect();
            TemplatesTests.Import(_primary, _folder);
            _primaryHost.SignIn(_primary, _primary.Storage.GetSystemUser());
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            var facet = _primary.Facets["Connections"];
            var selection = new FacetViewSelection(new ContextToken(_primary, Role.Administrator, _primary.Storage.GetSystemUser(), facet, facet.Type.DefaultView), slave.OriginKey);
            var action = (IViewContentAction)Activator.CreateInstance(typeof(IViewContentAction).Assembly.GetType("Evvitor.Base.Framework.FrameworkServices.StartDistributionAction"));

            Assert.True(action.CanExecute(selection).Data);
            var started = action.Execute(selection, null);

            Assert.True(started.Type == OperationResultType.Success, started.Message);
            var until = DateTime.Now.AddMinutes(2);
            while (slave.GetAttributeValue<bool>("application/x-attribute.is-executing") && DateTime.Now < until)
            {
                Thread.Sleep(200);
            }
            Assert.False(slave.GetAttributeValue<bool>("application/x-attribute.is-executing"));
            var diagram = _secondary.Storage.FindEntities<IDiagram>(typeStringFilter: new[] { "MTX_SUB_PROCESS" }, permissionType: PermissionType.None).Single();
            Assert.Equal(ReadOnlyContext.All, diagram.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context"));
        }

        // The handshake's request to an address where the target answers with a failed status (a page that the
        // secondary does not have) is reported as failed, not as a connection requested.
        [Fact]
        public void Connect_RequestThatTheTargetFails_IsReportedAsFailed()
        {
            var slave = _primary.Storage.CreateTransientItem(ItemKind.OBJ);
            slave.Type = "OTX_SLAVE_STORAGE";
            slave.EnsureOriginKey();
            slave.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, _secondaryHost.Url + "no-such-page/");
            _primary.Storage.StoreWithDependencies(slave);
            _primaryHost.SignIn(_primary, _primary.Storage.GetSystemUser());

            Assert.False(new DistributionToConnectionRequestingAction().Execute(_primary, slave, null, _primary.Storage.GetSystemUser(), null));
        }
    }
}
