namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Represents a task in a process flow, including its order, title, and description.
    /// </summary>
    /// <remarks>This class is used to define individual tasks within a process flow, where each
    /// task has a specific order, a descriptive title, and additional details about what the task entails.</remarks>
    public sealed class ProcessTask
    {
        public string Description { get; set; }

        /// <summary>
        /// The task's position in the process flow, kept alongside Title and Description.
        /// </summary>
        public int Order { get; set; }

        public string Title { get; set; }
    }
}
