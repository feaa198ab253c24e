using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Represents a relation proposal model for model element relations.
    /// </summary>
    public sealed class RelationProposal
    {
        /// <summary>
        /// Stays null unless set, unlike RelationProposalsResponse.Proposals, which starts as an
        /// empty list.
        /// </summary>
        public List<string> AlternativeNames { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }
    }
}
