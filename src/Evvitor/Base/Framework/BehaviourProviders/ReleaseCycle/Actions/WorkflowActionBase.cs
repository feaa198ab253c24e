using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using System.Diagnostics;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// A base class for all release cycle actions.
    /// </summary>
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    public abstract class WorkflowActionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowActionBase"/> class.
        /// </summary>
        protected WorkflowActionBase()
        {
            // The concrete type name serves as the action name and debugger display.
            Name = GetType().Name;
            // Errors stop the workflow unless settings enable ContinueOnError.
            ContinueOnError = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowActionBase"/> class.
        /// </summary>
        /// <param name="settings"><see cref="WorkflowActionSettings"/> instance, which holds <see cref="WorkflowActionBase"/> settings.</param>
        /// <exception cref="ParameterException">If <paramref name="settings"/> is null.</exception>
        protected WorkflowActionBase(WorkflowActionSettings settings)
            : this()
        {
            if (settings == null)
            {
                // Settings must be given; the parameterless constructor covers the no-settings
                // case.
                throw new ParameterException(nameof(settings), ".ctor");
            }

            // A missing ContinueOnError key keeps the default of false.
            ContinueOnError = settings.TryGetValue("ContinueOnError", out var keyValueSetting) ? keyValueSetting.ValueToBool() : ContinueOnError;
        }

        /// <summary>
        /// Gets boolean value indicating whether action should continue with next on error.
        /// </summary>
        public bool ContinueOnError { get; }

        /// <summary>
        /// Gets the name of the action.
        /// </summary>
        public string Name { get; }

        private string DebuggerDisplay => Name;

        /// <summary>
        /// Determines whether to run this action after the parts have been copied to the new version.
        /// </summary>
        /// <remarks>
        /// This should be set to <see langword="true"/> for an action that needs to work on the child entities of the workflow entity.
        /// </remarks>
        public virtual bool ExecuteActionAfterCopyOfParts()
        {
            // By default actions run before parts are copied to the new version.
            return false;
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="context"><see cref="IContext"/> instance.</param>
        /// <param name="entity">Workflow entity.</param>
        /// <param name="parentEntity">Parent of <paramref name="entity"/> will be executed. Can be null.</param>
        /// <param name="user">User, who executes the action.</param>
        /// <param name="transition">If action is called by auto transition, value is filled and it will be called at the end of transition execution.</param>
        /// <returns>True, if successful, false if not.</returns>
        public abstract bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition);
    }
}
