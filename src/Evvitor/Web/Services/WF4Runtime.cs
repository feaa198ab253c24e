using System;
using System.Activities;
using System.Activities.Statements;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Serilog;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Implementation of our own <see cref="IWorkflowRuntime"/> based on the  WF4 in .NET 4.5.
    /// </summary>
    /// <seealso cref="Base.Framework.Services.IWorkflowRuntime" />
    /// <remarks>
    /// To find out how to build workflows with WF4 and host them see
    /// https://docs.microsoft.com/en-gb/previous-versions/windows/apps/hh702725(v=win.10)
    /// </remarks>
    public partial class WF4Runtime : IWorkflowRuntime
    {
        #region Private Classes

        /// <summary>
        /// Wraps a plain delegate as a WF4 code activity so it can be a branch or a step of a
        /// workflow.
        /// </summary>
        private class DynamicActivity : CodeActivity
        {
            #region Private Fields

            private Action _action;

            #endregion Private Fields

            #region Public Constructors

            public DynamicActivity(Action action)
            {
                _action = action;
            }

            #endregion Public Constructors

            #region Protected Methods

            protected override void Execute(CodeActivityContext context)
            {
                // Runs on a workflow thread, not on the thread that started the workflow.
                _action();
            }

            #endregion Protected Methods
        }

        /// <summary>
        /// Tracks the state of one WorkflowApplication through its lifecycle callbacks.
        /// </summary>
        private class WF4Application
        {
            #region Private Fields

            private WorkflowApplication _app;

            #endregion Private Fields

            #region Public Constructors

            public WF4Application(Activity workflowDefinition)
                        : this(new WorkflowApplication(workflowDefinition))
            {
            }

            public WF4Application(WorkflowApplication app)
            {
                _app = app;
                // These callbacks fire on workflow threads, so State can change after Run has
                // returned. A workflow that ends faulted or cancelled also ends through Completed;
                // only one that closed counts as completed, the others as aborted.
                _app.Idle = (s) => State = WorkflowState.Idle;
                _app.Aborted = (s) => State = WorkflowState.Aborted;
                _app.Completed = (s) => State = s.CompletionState == ActivityInstanceState.Closed ? WorkflowState.Completed : WorkflowState.Aborted;
            }

            #endregion Public Constructors

            #region Public Properties

            public string Id
            {
                get
                {
                    return _app.Id.ToString();
                }
            }

            public WorkflowState State { get; private set; }

            #endregion Public Properties

            #region Public Methods

            public void Run()
            {
                // Set before Run so that an early completion callback is not overwritten by
                // Running.
                State = WorkflowState.Running;
                _app.Run();
            }

            #endregion Public Methods
        }

        #endregion Private Classes

        #region Private Fields

        /// <summary>
        /// Every started workflow stays here, keyed by its instance id. Nothing here removes
        /// entries.
        /// </summary>
        private ThreadsafeDictionary<string, WF4Application> _apps = new ThreadsafeDictionary<string, WF4Application>();

        #endregion Private Fields

        #region Public Properties

        public int Sequence { get { return 100; } }

        public string ServiceName { get { return "Workflow Service for Workflow Foundation 4"; } }

        #endregion Public Properties

        #region Public Methods

        public WorkflowState GetState(string workflowId)
        {
            if (_apps.TryGetValue(workflowId, out WF4Application app))
            {
                return app.State;
            }
            // Ids that this runtime did not start give Unknown.
            return WorkflowState.Unknown;
        }

        public string StartParallelWorkflow(params Action[] actions)
        {
            // Branches of a Parallel activity interleave on one workflow thread rather than
            // running truly concurrently.
            var parallel = new Parallel();
            foreach (var action in actions)
            {
                parallel.Branches.Add(new DynamicActivity(action));
            }
            var app = new WF4Application(parallel);
            var appId = app.Id;
            // Run returns at once and the id comes back immediately. The method returns null only
            // if the id is already registered.
            if (_apps.TryAdd(appId, app))
            {
                app.Run();
                return appId;
            }

            return null;
        }

        public string StartSequentialWorkflow(params Action[] actions)
        {
            // Activities run in the order the actions were given. An empty array gives a workflow
            // with no steps.
            var sequential = new Sequence();
            foreach (var action in actions)
            {
                sequential.Activities.Add(new DynamicActivity(action));
            }
            var app = new WF4Application(sequential);
            var appId = app.Id;
            if (_apps.TryAdd(appId, app))
            {
                app.Run();
                return appId;
            }

            return null;
        }

        /// <summary>
        /// The definition is the activity type of that name (assembly-qualified unless it is in this
        /// assembly); its constructor taking a string[] gets the selection, else the parameterless
        /// one runs. An unknown name or a type that is no activity returns null.
        /// </summary>
        public string StartWorkflow(string workflowDefinitionName, params string[] selection)
        {
            var type = string.IsNullOrWhiteSpace(workflowDefinitionName) ? null : Type.GetType(workflowDefinitionName);
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                return null;
            }

            var definition = type.GetConstructor(new[] { typeof(string[]) }) != null
                ? (Activity)Activator.CreateInstance(type, new object[] { selection })
                : (Activity)Activator.CreateInstance(type);
            var app = new WF4Application(definition);
            var appId = app.Id;
            if (_apps.TryAdd(appId, app))
            {
                app.Run();
                return appId;
            }

            return null;
        }

        #endregion Public Methods
    }
}
