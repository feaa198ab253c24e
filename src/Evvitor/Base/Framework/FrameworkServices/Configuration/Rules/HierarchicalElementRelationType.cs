using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// A parent-child relation between two element types of a facet, named by the primary types
    /// of both sides. The first mapping is the primary one and says how the relation is stored
    /// (see HierarchicalElementRelationTypeUtility); CxnDirection says which side a connection
    /// starts from.
    /// </summary>
    public class HierarchicalElementRelationType : IRoleFilters
    {
        [XmlAttribute("ParentPrimaryType")]
        public string ParentPrimaryType { get; set; }

        [XmlAttribute("ChildPrimaryType")]
        public string ChildPrimaryType { get; set; }

        [XmlAttribute("CxnDirection")]
        [DefaultValue(CxnDirection.Undefined)]
        public CxnDirection CxnDirection { get; set; }

        /// <summary>
        /// 0 for relations that are created by the user; relations with any other value are
        /// created by the program and not offered as possible hierarchical relations.
        /// </summary>
        [XmlAttribute("AutoCreated")]
        [DefaultValue(0)]
        public int AutoCreated { get; set; }

        [XmlArray("Mappings", Order = 0)]
        [XmlArrayItem("Mapping")]
        public SyncableLinkedList<RelationMapping> Mappings { get; } = new SyncableLinkedList<RelationMapping>();

        [XmlArray("RoleFilters", Order = 1)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; } = new SyncableLinkedList<RoleFilter>();

        /// <summary>
        /// The first mapping; null without mappings.
        /// </summary>
        [XmlIgnore]
        public RelationMapping PrimaryMapping => this.Mappings.FirstOrDefault();

        /// <summary>
        /// The mapping that stores the relation, the same as PrimaryMapping.
        /// </summary>
        [XmlIgnore]
        public RelationMapping RelationMapping => this.PrimaryMapping;

        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        System.Collections.Generic.IEnumerable<RoleFilter> IRoleFilters.RoleFilters => this.RoleFilters;
    }
}
