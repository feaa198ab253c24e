using System.Configuration;
using System.Xml;

namespace Evvitor.Base.WebUtilities.Configuration
{
    /// <summary>
    /// Element whose setting is its text content, as in &lt;Title&gt;Process portal&lt;/Title&gt;.
    /// </summary>
    public class TextContentElement : ConfigurationElement
    {
        /// <summary>
        /// Gets or sets the text content.
        /// </summary>
        /// <value>The text.</value>
        public string Value { get; set; }

        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            // Attributes are left to subclasses that declare them; the element's text is read
            // whole, so the reader ends after the closing tag.
            this.Value = reader.ReadElementContentAsString();
        }
    }
}
