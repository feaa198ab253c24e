using System;
using System.Globalization;
using System.Threading;
using System.Web.Http.Results;
using System.Web.Mvc;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Controllers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Services;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// Waits in Evvitor.Tests.csproj (Compile Remove) until 024-026 build (they need the framework core).
    /// </summary>
    public class WebJobTests : IDisposable
    {
        private readonly IContext _context;

        public WebJobTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            _context = new FixedContext(PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}"));
        }

        public void Dispose()
        {
            _context.Storage.Dispose();
        }

        // Automation API: a run that the storage does not hold has no status; without a context the request is refused.
        [Fact]
        public void AutomationStatus_OfUnknownRun_IsNotFound_WithoutContext_IsBadRequest()
        {
            var controller = new AutomationV1Controller();

            Assert.IsType<NotFoundResult>(controller.GetStatus(_context, "no-such-run"));
            Assert.IsType<BadRequestErrorMessageResult>(controller.GetStatus(null, "no-such-run"));
            Assert.IsType<NotFoundResult>(controller.Run(_context, "no-such-automation"));
        }

        // Distribution API: the status of a run that never started (or failed) is not found.
        [Fact]
        public void DistributionStatus_OfUnknownRun_IsNotFound()
        {
            // The API binds the tenant's storage context, as FixedCollectionContext.GetStorageContext builds it.
            using (var storageContext = new FixedStorageContext(null, StorageMetaData.Empty, _context.Storage))
            {
                Assert.IsType<NotFoundResult>(new DistributionPrimaryV1Controller().GetStatus(storageContext, Guid.NewGuid().ToString()));
            }
        }

        // Diagram graphics: an SVG goes out as SVG; an empty graphic is no image.
        [Fact]
        public void SvgImage_IsHandedOutAsSvg_EmptyGraphicIsRefused()
        {
            var controller = new DiagramController();
            const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"/>";

            Assert.True(controller.TryGetSVGImage(true, svg, "image/svg+xml", CultureInfo.InvariantCulture, null, null, out var result));
            Assert.Equal(svg, Assert.IsType<ContentResult>(result).Content);
            Assert.False(controller.TryGetSVGImage(true, "", "image/svg+xml", CultureInfo.InvariantCulture, null, null, out _));
        }

        // Workflow runtime: a definition runs to its end; a name that is no activity starts nothing.
        [Fact]
        public void Workflow_OfActivityType_Completes_UnknownNameStartsNothing()
        {
            var runtime = new WF4Runtime();

            var id = runtime.StartWorkflow(typeof(System.Activities.Statements.Sequence).AssemblyQualifiedName);
            for (var i = 0; i < 100 && runtime.GetState(id) != WorkflowState.Completed; i++)
            {
                Thread.Sleep(20);
            }

            Assert.Equal(WorkflowState.Completed, runtime.GetState(id));
            Assert.Null(runtime.StartWorkflow("No.Such.Workflow"));
            Assert.Equal(WorkflowState.Unknown, runtime.GetState("no-such-id"));
        }
    }
}
