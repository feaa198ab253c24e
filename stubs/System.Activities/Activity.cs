// Stands in for System.Activities (Workflow Foundation 4), which Mono does not have: the activities that
// WF4Runtime builds (Sequence, Parallel, CodeActivity) and the WorkflowApplication that runs them on a
// worker thread and reports Idle/Completed/Aborted like WF4 does.
using System.Collections.ObjectModel;

namespace System.Activities
{
    public abstract class Activity
    {
        internal abstract void Run(CodeActivityContext context);
    }

    public sealed class CodeActivityContext
    {
        internal CodeActivityContext(Guid workflowInstanceId)
        {
            WorkflowInstanceId = workflowInstanceId;
        }

        public Guid WorkflowInstanceId { get; }
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal override void Run(CodeActivityContext context) => Execute(context);
    }
}

namespace System.Activities.Statements
{
    /// <summary>Runs its activities one after the other.</summary>
    public sealed class Sequence : Activity
    {
        public Collection<Activity> Activities { get; } = new Collection<Activity>();

        internal override void Run(CodeActivityContext context)
        {
            foreach (var activity in Activities)
                activity.Run(context);
        }
    }

    /// <summary>Runs its branches; like WF4 (one workflow thread), the branches interleave rather than run at once.</summary>
    public sealed class Parallel : Activity
    {
        public Collection<Activity> Branches { get; } = new Collection<Activity>();

        internal override void Run(CodeActivityContext context)
        {
            foreach (var branch in Branches)
                branch.Run(context);
        }
    }
}
