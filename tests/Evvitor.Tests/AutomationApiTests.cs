using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The automation API and the primary distribution API, requested through Web API's own
    // pipeline over the routes RouteConfig registers (as DataApiTests does), on a memory storage of the test's own for a
    // user signed in on HttpContext.User.
    public class AutomationApiTests : IDisposable
    {
        // Automations with their link to the automation file, the info task a run creates (with the attributes the task
        // behaviour writes), the item that names the info task's item type (its task setting), the users.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK"" DataType=""LinksValue"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_TASK_DESCRIPTION"" DataType=""MultiLineText"" />
    <AttributeType Key=""ATX_TASK_TYPE"" DataType=""SingleLineText"" />
    <AttributeType Key=""ATX_CRT_ON"" DataType=""Timestamp"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_CRT_BY"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_ASSIGNED_TO"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_RELATED_ENTITY"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_FIRST_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LAST_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OTX_AUTOMATION"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_ID"" /><AttributeType Key=""ATX_LINK"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_SYSTASK_INFO_AUTOMATION"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""ATX_TASK_DESCRIPTION"" /><AttributeType Key=""ATX_TASK_TYPE"" /><AttributeType Key=""ATX_CRT_ON"" /><AttributeType Key=""AT_CRT_BY"" /><AttributeType Key=""ATX_ASSIGNED_TO"" /><AttributeType Key=""ATX_RELATED_ENTITY"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_TASK_SETTING"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></ItemType>
  </ItemTypes>
  <UserTypes><UserType Key=""UTX_WebUser""><AttributeTypes><AttributeType Key=""ATX_FIRST_NAME"" /><AttributeType Key=""ATX_LAST_NAME"" /></AttributeTypes></UserType></UserTypes>
</MXML>";

        // The automation facet (what can be run), the tasks facet the info tasks are shown in.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Automation"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /></FacetViews>
      <ElementTypes><ElementType Name=""Automation""><Mappings><Mapping EntityTypeString=""OTX_AUTOMATION"" Type=""Item"" /></Mappings></ElementType></ElementTypes>
    </FacetType>
    <FacetType Name=""Tasks"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /></FacetViews>
      <ElementTypes><ElementType Name=""AutomationInfoTask""><Mappings><Mapping EntityTypeString=""OTX_SYSTASK_INFO_AUTOMATION"" Type=""Item"" /></Mappings></ElementType></ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The info task's name in the tasks' grid view, the view its result is read through.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid""><ContentDefinitions><ContentDefinition Key=""Tasks""><Groups><Group Key=""General""><Attribute Key=""AT_NAME"" /></Group></Groups></ContentDefinition></ContentDefinitions></ViewDefinition>
  </ViewDefinitions>
</Views>";

        // The API names the result is written with, and the info task type's name, which a new info task is given.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""ItemType.OTX_SYSTASK_INFO_AUTOMATION.ApiName"">automationinfotask</String>
  <String Key=""ItemType.OTX_SYSTASK_INFO_AUTOMATION"">Automation run</String>
  <String Key=""FacetType.Tasks.ApiName"">tasks</String>
  <String Key=""ElementType.AutomationInfoTask.ApiName"">automationinfotask</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        // An automation file of tasks (here none).
        private const string TASKS = @"<Tasks xmlns=""http://schemas.configuration.example/configuration/v3"" />";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        // The storage with its configuration, the files kept in the storage, and the info task of automation runs.
        public AutomationApiTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var fileProtocols = new FileProtocols();
            fileProtocols.OrderedSettings.Add(new FileProtocolSetting { Key = "Storage", Implementation = "StorageFileProtocol" });
            _storage.SetObject(fileProtocols);

            var taskSetting = _storage.CreateTransientItem(ItemKind.OBJ);
            taskSetting.Type = "OTX_TASK_SETTING";
            taskSetting.EnsureOriginKey();
            taskSetting.SetAttributeValue("application/x-attribute.release-cycle.task-type", CultureInfo.InvariantCulture, "OTX_SYSTASK_INFO_AUTOMATION");
            _storage.StoreWithDependencies(taskSetting);
            var behaviours = new Behaviours();
            behaviours.TaskBehaviourSetting.OrderedTypes.Add(new TaskType("AutomationInfoTask", taskSetting.OriginKey));
            _storage.SetObject(behaviours);

            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        // Job 11: an automation whose link leads to its tasks file in the storage is run by its id (as the token
        // authorize service finds it: origin key or AT_ID); the run's info task gives its status, finished once the run
        // has ended, and its result. An automation that the storage does not hold is not found, nor is a run; without a
        // signed-in user the status is refused.
        [Fact]
        public void Automation_RunById_StatusAndResultOfItsInfoTask_UnknownIsNotFound_WithoutUserRefused()
        {
            var automation = _storage.CreateTransientItem(ItemKind.OBJ);
            automation.Type = "OTX_AUTOMATION";
            automation.EnsureOriginKey();
            automation.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, "nightly");
            var file = new StorageFileProtocol(new FileProtocolSetting { Key = "Storage" }, _context).Add("nightly.xml", "text/xml", Encoding.UTF8.GetBytes(TASKS));
            automation.SetAttributeValue("ATX_LINK", CultureInfo.InvariantCulture, LinksValue.Create(new Link { FileProtocolKey = "Storage", Locator = file.Key }));
            _storage.StoreWithDependencies(automation);
            ApiTestHost.SignIn(_storage, _context, Role.Editor, "UTX_WebUser");

            var (started, run) = ApiTestHost.SendJson(HttpMethod.Post, "v1/automation/nightly");
            Assert.True(started == HttpStatusCode.Accepted, started + ": " + run);
            var runId = (string)run["runId"];
            var status = ApiTestHost.SendJson(HttpMethod.Get, $"v1/automation/{runId}/status");
            for (var i = 0; i < 100 && status.Body?["finished"]?.Value<bool>() != true; i++)
            {
                Thread.Sleep(50);
                status = ApiTestHost.SendJson(HttpMethod.Get, $"v1/automation/{runId}/status");
            }
            var (resultStatus, result) = ApiTestHost.SendJson(HttpMethod.Get, $"v1/automation/{runId}/result");
            var (unknownAutomation, _) = ApiTestHost.Send(HttpMethod.Post, "v1/automation/no-such-automation");
            var (unknownRun, _) = ApiTestHost.Send(HttpMethod.Get, "v1/automation/no-such-run/status");
            System.Web.HttpContext.Current = null;
            var (withoutUser, _) = ApiTestHost.Send(HttpMethod.Get, $"v1/automation/{runId}/status");

            Assert.True(status.Status == HttpStatusCode.OK && (bool)status.Body["finished"], status.Status + ": " + status.Body);
            Assert.True(resultStatus == HttpStatusCode.OK, resultStatus + ": " + result);
            Assert.Equal(runId, (string)result["id"]);
            Assert.Equal("automationinfotask", (string)result["properties"]["type"]);
            Assert.Equal("Automation run", (string)result["attributes"][0]["values"][0]["value"]);
            Assert.Equal(HttpStatusCode.NotFound, unknownAutomation);
            Assert.Equal(HttpStatusCode.NotFound, unknownRun);
            Assert.Equal(HttpStatusCode.BadRequest, withoutUser);
        }

        // Job 12, primary side: a distribution form that holds no snapshot besides its token part is refused; the
        // status of a run that never started (or failed) is not found; without a signed-in user the status is refused.
        // (A form with a snapshot is queued as an ASP.NET background work item, which only a hosted runtime takes.)
        [Fact]
        public void PrimaryDistribution_FormWithoutSnapshot_IsRefused_UnknownRunIsNotFound_WithoutUserRefused()
        {
            ApiTestHost.SignIn(_storage, _context, Role.Editor, "UTX_WebUser");
            var form = new MultipartFormDataContent { { new StringContent("token"), "evvitor-distribution-token" } };

            var noSnapshot = ApiTestHost.Send(HttpMethod.Post, "v1/distribution/primary/distribute", form);
            var (unknownRun, _) = ApiTestHost.Send(HttpMethod.Get, $"v1/distribution/primary/{Guid.NewGuid()}/status");
            System.Web.HttpContext.Current = null;
            var (withoutUser, _) = ApiTestHost.Send(HttpMethod.Get, $"v1/distribution/primary/{Guid.NewGuid()}/status");

            Assert.Equal(HttpStatusCode.BadRequest, noSnapshot.StatusCode);
            Assert.Equal("\"No distribution snapshot.\"", noSnapshot.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, unknownRun);
            Assert.Equal(HttpStatusCode.BadRequest, withoutUser);
        }
    }
}
