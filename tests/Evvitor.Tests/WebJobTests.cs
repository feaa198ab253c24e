using System;
using System.Globalization;
using System.Threading;
using System.Web.Mvc;
using Evvitor.Base.Framework.Services;
using Evvitor.Web.Controllers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Services;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// Waits in Evvitor.Tests.csproj (Compile Remove) until 024-026 build (they need the framework core).
    /// </summary>
    public class WebJobTests
    {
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
