using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Response model for generating a flow diagram for a service.
    /// </summary>
    public sealed class GenerateProcessFlowResponse
    {
        public string Culture { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Never null and has no setter, so it can be filled but not replaced.
        /// </summary>
        public List<ProcessTask> Tasks { get; } = new List<ProcessTask>();
    }
}
