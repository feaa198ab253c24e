using System;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// Serializes a directed relation as source and target origin keys. Source and Target must be
    /// set before the relation is written.
    /// </summary>
    public class BulkRelation
    {
        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>
        /// The source.
        /// </value>
        [XmlIgnore]
        public BulkEntity Source { get; set; }

        /// <summary>
        /// Gets the source key.
        /// </summary>
        /// <value>
        /// The source key.
        /// </value>
        [XmlAttribute("SourceKey")]
        public string SourceKey
        {
            get
            {
                // The key is read from the linked entity on every get.
                return this.Source.OriginKey;
            }
            set
            {
                // The setter throws, so this attribute cannot be read back through XML
                // deserialization.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        [XmlIgnore]
        public BulkEntity Target { get; set; }

        /// <summary>
        /// Gets the target key.
        /// </summary>
        /// <value>
        /// The target key.
        /// </value>
        [XmlAttribute("TargetKey")]
        public string TargetKey
        {
            get
            {
                return Target.OriginKey;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
