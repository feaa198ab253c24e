using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// A model element described to the AI service by its name, type, description and relations.
    /// </summary>
    public class ElementBase
    {
        public string Description { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the relations of the element.
        /// </summary>
        public IEnumerable<Relation> Relations { get; set; }

        public string Type { get; set; }
    }
}
