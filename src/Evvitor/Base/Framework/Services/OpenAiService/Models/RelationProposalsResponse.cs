using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Response model for getting suggestions required relationships for a representation information or representation data entity within an information service.
    /// </summary>
    public sealed class RelationProposalsResponse
    {
        /// <summary>
        /// Starts empty so callers can iterate without a null check, unless it is later set to
        /// null.
        /// </summary>
        public List<RelationProposal> Proposals { get; set; } = new List<RelationProposal>();
    }
}
