namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// This class represents a proposal coming from AI service for changed <see cref="Evvitor.Base.Model.Definition.Diagrams.Element"/> model element.
    /// </summary>
    public sealed class Proposal
    {
        /// <summary>
        /// Kept as free text exactly as received; no set of allowed values is enforced here.
        /// </summary>
        public string ChangeType { get; set; }

        public string Description { get; set; }

        public string Title { get; set; }
    }
}
