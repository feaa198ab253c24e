using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// This class represents a request model for generating a description for a diagram by name and type.
    /// </summary>
    /// <remarks>This class is used as a request model for generating descriptions of a diagram by providing
    /// the name and type of the diagram along with the current data culture.</remarks>
    public sealed class GenerateDescriptionByTypeAndNameRequest
    {
        public GenerateDescriptionByTypeAndNameRequest(string type, string name)
        {
            // The culture is captured when the request is built, so later culture changes don't
            // affect this request.
            Culture = ExternalServices.GetDataCulture().Name;
            Type = type;
            Name = name;
        }

        /// <summary>
        /// Holds the culture name only, not the culture object.
        /// </summary>
        public string Culture { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Gets the type for the request.
        /// </summary>
        public string Type { get; private set; }
    }
}
