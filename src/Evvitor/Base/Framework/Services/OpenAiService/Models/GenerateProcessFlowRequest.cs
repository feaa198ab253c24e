using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Represents a request model for generating a process flow based on the provided type and name.
    /// </summary>
    /// <remarks>This model is used to request the generation of a process flow by specifying the type, name,
    /// and culture of the process flow. The type and name identify the specific process, and the culture
    /// is taken from the current data culture.</remarks>
    public sealed class GenerateProcessFlowRequest
    {
        /// <summary>
        /// The properties are get-only, so type, name and culture are fixed at construction.
        /// </summary>
        public GenerateProcessFlowRequest(string type, string name)
        {
            Culture = ExternalServices.GetDataCulture().Name;
            Type = type;
            Name = name;
        }

        public string Culture { get; }

        public string Name { get; }

        public string Type { get; }
    }
}
