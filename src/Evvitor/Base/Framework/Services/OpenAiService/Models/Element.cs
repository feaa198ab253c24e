using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// The model element proposals are asked for, with the elements of its content.
    /// </summary>
    public sealed class Element : ElementBase
    {
        /// <summary>
        /// Gets or sets the elements of the content.
        /// </summary>
        public IEnumerable<ElementBase> Content { get; set; }

        /// <summary>
        /// Gets or sets the type the content is mainly made of.
        /// </summary>
        public string ContentMainType { get; set; }
    }
}
