// Stands in for WorkflowApplication and its event arguments of System.Activities (see Activity.cs): Run starts the
// workflow on a worker thread and returns at once; Completed fires at the end, with the completion state Faulted when
// an activity threw (WF4's default for an unhandled exception: the workflow is terminated, not aborted).
using System.Threading.Tasks;

namespace System.Activities
{
    public enum ActivityInstanceState
    {
        Executing = 0,
        Closed = 1,
        Canceled = 2,
        Faulted = 3,
    }

    public class WorkflowApplicationEventArgs : EventArgs
    {
        internal WorkflowApplicationEventArgs(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; }
    }

    public class WorkflowApplicationIdleEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationIdleEventArgs(Guid instanceId) : base(instanceId)
        {
        }
    }

    public class WorkflowApplicationCompletedEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationCompletedEventArgs(Guid instanceId, ActivityInstanceState completionState) : base(instanceId)
        {
            CompletionState = completionState;
        }

        public ActivityInstanceState CompletionState { get; }
    }

    public class WorkflowApplicationAbortedEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationAbortedEventArgs(Guid instanceId, Exception reason) : base(instanceId)
        {
            Reason = reason;
        }

        public Exception Reason { get; }
    }

    public sealed class WorkflowApplication
    {
        private readonly Activity _workflowDefinition;

        public WorkflowApplication(Activity workflowDefinition)
        {
            _workflowDefinition = workflowDefinition ?? throw new ArgumentNullException(nameof(workflowDefinition));
        }

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Idle and Aborted are never raised in this stub; WF4 raises them when a workflow waits on
        /// a bookmark or is aborted.
        /// </summary>
        public Action<WorkflowApplicationIdleEventArgs> Idle { get; set; }

        public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }

        public Action<WorkflowApplicationAbortedEventArgs> Aborted { get; set; }

        public void Run()
        {
            Task.Run(() =>
            {
                try
                {
                    _workflowDefinition.Run(new CodeActivityContext(Id));
                }
                catch (Exception)
                {
                    // The exception is dropped here; WF4 passes it on as TerminationException of
                    // the event arguments.
                    Completed?.Invoke(new WorkflowApplicationCompletedEventArgs(Id, ActivityInstanceState.Faulted));
                    return;
                }
                Completed?.Invoke(new WorkflowApplicationCompletedEventArgs(Id, ActivityInstanceState.Closed));
            });
        }
    }
}
