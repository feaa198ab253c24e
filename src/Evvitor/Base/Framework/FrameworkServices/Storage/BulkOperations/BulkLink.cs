/*
 * Represents one diagram–item link, written to XML by both origin keys; its setters throw
 * NotSupportedException, so reading these attributes back through them fails.
 */
using System;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkLink
    {
        [XmlIgnore]
        public BulkDiagram Diagram { get; set; }

        [XmlAttribute]
        public string DiagramOriginKey
        {
            get => Diagram.OriginKey;
            set => throw new NotSupportedException();
        }

        [XmlIgnore]
        public BulkItem Item { get; set; }

        [XmlAttribute]
        public string ItemOriginKey
        {
            get => Item.OriginKey;
            set => throw new NotSupportedException();
        }
    }
}
