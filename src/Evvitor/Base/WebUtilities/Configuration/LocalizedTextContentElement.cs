/*
 * Extends TextContentElement with an integer lcid key attribute, which it reads itself before the
 * base class deserializes the rest of the element.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Evvitor.Base.WebUtilities.Configuration
{
    public class LocalizedTextContentElement : TextContentElement
    {
        [ConfigurationProperty("lcid", IsKey = true)]
        public Int32 Lcid
        {
            get { return (Int32)this["lcid"]; }
            set { this["lcid"] = value; }
        }
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            // Int32.Parse throws if the attribute is missing or is not an integer.
            this.Lcid = Int32.Parse(reader.GetAttribute("lcid"));
            base.DeserializeElement(reader, serializeCollectionKey);
        }
    }
}
