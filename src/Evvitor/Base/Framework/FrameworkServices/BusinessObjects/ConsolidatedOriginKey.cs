/*
 * Holds a serializable list of origin key mappings, each made of a source key, a target key and a
 * date. They are written as XML attributes of repeated ConsolidatedOriginKey elements under one
 * root.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    [DotNetFrameworkXmlSerializer]
    [XmlRoot("ConsolidatedOriginKeys", Namespace = "http://schemas.symbioworld.com/consolidation/v3")]
    public class ConsolidatedOriginKeys
    {
        public ConsolidatedOriginKeys()
        {
            this.Keys = new List<ConsolidatedOriginKey>();
        }

        [XmlElement("ConsolidatedOriginKey", Order = 0)]
        public List<ConsolidatedOriginKey> Keys { get; }

        public void Add(string source, string target, DateTime date)
        {
            // Appends in call order, which is also the order of the serialized elements, and does
            // not check for duplicate pairs.
            this.Keys.Add(new ConsolidatedOriginKey() { Source = source, Target = target, Date = date });
        }

        public class ConsolidatedOriginKey
        {
            [XmlAttribute("Date")]
            public DateTime Date { get; set; }

            [XmlAttribute("Source")]
            public string Source { get; set; }

            [XmlAttribute("Target")]
            public string Target { get; set; }
        }
    }
}
