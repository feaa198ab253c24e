namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Relation entity mapping for information data entities.
    /// </summary>
    public class RelationMapping
    {
        /// <summary>
        /// Gets or sets the display name of the relation.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the type of the relation.
        /// </summary>
        public string Type { get; set; }
    }
}
