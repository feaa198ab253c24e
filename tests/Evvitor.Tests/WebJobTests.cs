using System;
using System.Threading;
using Evvitor.Base.Framework.Services;
using Evvitor.Web.Controllers;
using Evvitor.Web.Services;
using Xunit;

namespace Evvitor.Tests
{
    public class WebJobTests
    {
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

        // A workflow whose action throws ends faulted, which is no successful completion.
        [Fact]
        public void Workflow_WhoseActionThrows_IsNotCompleted()
        {
            var runtime = new WF4Runtime();

            var id = runtime.StartSequentialWorkflow(() => throw new InvalidOperationException());
            for (var i = 0; i < 100 && runtime.GetState(id) == WorkflowState.Running; i++)
            {
                Thread.Sleep(20);
            }

            Assert.Equal(WorkflowState.Aborted, runtime.GetState(id));
        }
    }
}
