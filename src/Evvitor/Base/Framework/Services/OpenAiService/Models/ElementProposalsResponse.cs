using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Response model for getting suggestions of change type and for description of a selected <see cref="Evvitor.Base.Model.Definition.Diagrams.Element"/> model element.
    /// </summary>
    public sealed class ElementProposalsResponse
    {
        /// <summary>
        /// Stays null unless the response sets it, because there is no default list.
        /// </summary>
        public IEnumerable<Proposal> Proposals { get; set; }
    }
}
