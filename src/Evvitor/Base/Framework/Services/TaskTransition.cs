namespace Evvitor.Base.Framework.Services
{
    using Evvitor.Base.Framework.Exceptions;

    /// <summary>
    /// Task State Transition class.
    /// </summary>
    internal class TaskTransition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskTransition"/> class.
        /// </summary>
        /// <param name="sourceState">Source state of the task.</param>
        /// <param name="targetState">Target state of the task.</param>
        public TaskTransition(string sourceState, string targetState)
        {
            // Both states are required. Null, empty or whitespace throws ParameterException naming
            // the argument, so every constructed transition has non-blank states.
            if (string.IsNullOrWhiteSpace(sourceState))
            {
                throw new ParameterException(nameof(sourceState), ".ctor");
            }

            if (string.IsNullOrWhiteSpace(targetState))
            {
                throw new ParameterException(nameof(targetState), ".ctor");
            }

            this.SourceState = sourceState;
            this.TargetState = targetState;
        }

        /// <summary>
        /// Gets source state of the task.
        /// </summary>
        public string SourceState { get; private set; }

        /// <summary>
        /// Gets target state of the task.
        /// </summary>
        public string TargetState { get; private set; }
    }
}
