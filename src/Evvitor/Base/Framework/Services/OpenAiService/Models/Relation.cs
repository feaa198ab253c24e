using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Relations proposals model for data mapping entities.
    /// </summary>
    public sealed class Relation
    {
        /// <summary>
        /// Gets or sets the names of the relation.
        /// </summary>
        public IEnumerable<string> RelationNames { get; set; }

        /// <summary>
        /// Gets or sets the type of the relation.
        /// </summary>
        public string Type { get; set; }
    }
}
