/*
 * Describes an item type of a method, read from and written to XML, and links it to the rest of
 * that method's configuration. Connections and diagram mappings are stored as ordered lists, and
 * the constructor builds keyed dictionaries from them. After deserialization,
 * AfterSerialization(method) resolves the type's references: its base type, diagram types, shape
 * types, inherited flags and, for connection kinds, source and target item types linked in both
 * directions. Nullable Local…N properties hold only the values this type sets itself, and the
 * resolved properties fall back to the base type's values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    // An ItemType defines a personalized "Item" subtype for the method.

    public sealed class ItemType : EntityType, IItemType
    {
        /// <summary>
        /// Source and target item types are kept by name and mirrored on the linked types, so that
        /// A listing B as a target means B lists A as a source.
        /// </summary>
        private readonly Dictionary<string, IItemType> _sourceItemTypes = new Dictionary<string, IItemType>();
        private readonly ReadOnlyDictionary<string, IEnumerable<Connection>> _connectionsByTarget;
        private readonly Dictionary<string, IItemType> _targetItemTypes = new Dictionary<string, IItemType>();
        private string _associationDiagram;
        private ReadOnlyDictionary<string, IShapeType> _shapeTypes;

        public ItemType()
        {
            // Built in the constructor body, which runs after the property initializers have
            // created the ordered lists that these dictionaries are derived from.
            DiagramMappings = OrderedDiagramMappings.CreateDictionary(d => d.DiagramKey);
            ConnectionsBySource = OrderedConnections.CreateGroupedDictionary(c => c.SourceKey);
            _connectionsByTarget = OrderedConnections.CreateGroupedDictionary(c => c.TargetKey);
        }

        [XmlAttribute]
        [DefaultValue(null)]
        public string AssociationDiagram
        {
            get => _associationDiagram;
            set
            {
                // Every assignment is checked, including the one the XmlSerializer makes while
                // reading the attribute, so an invalid value in the XML makes deserialization
                // fail.
                if (!AssociationDiagramExtensions.IsAssociationDiagramType(value))
                    throw new ArgumentException("The given association diagram type was invalid.", nameof(value));
                _associationDiagram = value;
            }
        }

        [XmlAttribute("CategoryName")]
        [DefaultValue(null)]
        public string CategoryName { get; set; }

        // Storable collection for the connections inside of the ItemType to appear in order.
        [XmlArray("Connections", Order = 1)]
        [XmlArrayItem("Connection")]
        public SyncableLinkedList<Connection> OrderedConnections { get; } = new SyncableLinkedList<Connection>();

        // Storable collection for the diagram mappings inside of the ItemType to appear in order.
        [XmlElement("DiagramMapping", Order = 0)]
        public SyncableLinkedList<DiagramMapping> OrderedDiagramMappings { get; } = new SyncableLinkedList<DiagramMapping>();
        [XmlIgnore] public ReadOnlyDictionary<string, IEnumerable<Connection>> ConnectionsBySource { get; }

        [XmlIgnore] public ReadOnlyDictionary<string, IEnumerable<Connection>> ConnectionsByTarget => _connectionsByTarget;

        [XmlIgnore] public ItemKind DefaultKind { get; set; }
        public override string DefaultTextKey => string.Format("ItemType.{0}", this.Name);

        [XmlIgnore] public ReadOnlyDictionary<string, DiagramMapping> DiagramMappings { get; }

        [XmlIgnore] public ReadOnlyDictionary<string, IDiagramType> LinkableDiagramTypes { get; private set; }

        [XmlAttribute("Kind")]
        public ItemKind LocalDefaultKind
        {
            // Reading this throws if LocalDefaultKindN is null, but XmlSerializer checks
            // LocalDefaultKindSpecified first and leaves the attribute out when nothing was set
            // locally.
            get => LocalDefaultKindN.Value;
            set => LocalDefaultKindN = value;
        }

        [XmlIgnore] public ItemKind? LocalDefaultKindN { get; set; }

        public bool LocalDefaultKindSpecified => LocalDefaultKindN.HasValue;

        [XmlAttribute("NotRestrictedByPermissions")]
        public bool LocalNotRestrictedByPermissions
        {
            get => LocalNotRestrictedByPermissionsN.Value;
            set => LocalNotRestrictedByPermissionsN = value;
        }

        [XmlIgnore] public bool? LocalNotRestrictedByPermissionsN { get; set; }

        public bool LocalNotRestrictedByPermissionsSpecified => LocalNotRestrictedByPermissionsN.HasValue;

        [XmlIgnore]
        public bool NotRestrictedByPermissions { get; set; }

        [XmlIgnore] public ReadOnlyDictionary<string, IShapeType> ShapeTypes => _shapeTypes;

        /// <summary>
        /// Wraps the private dictionary in a new read-only view on each call, so links added later
        /// through AddSourceItemType are visible.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, IItemType> SourceItemTypes => new ReadOnlyDictionary<string, IItemType>(_sourceItemTypes);

        public override string StorableTypeName => "IItem";

        [XmlIgnore]
        public ReadOnlyDictionary<string, IItemType> TargetItemTypes => _targetItemTypes.AsReadOnly();

        public override void AfterSerialization(Method method)
        {
            // No base type is used when BaseType is blank, unknown to the method, or not an
            // ItemType.
            var baseItemType = String.IsNullOrWhiteSpace(this.BaseType) || !method.ItemTypes.ContainsKey(this.BaseType) ? null : method.ItemTypes[this.BaseType] as ItemType;
            this.AfterSerialization(method, baseItemType);

            // Mappings whose DiagramKey names no diagram type of the method are skipped. Two
            // mappings with equal keys under the chosen comparer make Add throw.
            var linkableDiagramTypes = new Dictionary<string, IDiagramType>(method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var diagramMapping in OrderedDiagramMappings)
            {
                IDiagramType diagramType;
                if (method.DiagramTypes.TryGetValue(diagramMapping.DiagramKey, out diagramType))
                    linkableDiagramTypes.Add(diagramMapping.DiagramKey, diagramType);
            }
            LinkableDiagramTypes = new ReadOnlyDictionary<string, IDiagramType>(linkableDiagramTypes);

            // Gathers the shape keys of all diagram mappings, takes each key once, drops keys the
            // method doesn't define, and indexes the resulting shape types by name.
            _shapeTypes =
                    new ReadOnlyDictionary<string, IShapeType>(OrderedDiagramMappings.SelectMany(d => d.Shapes).Select(s => s.Key)
                            .Distinct(method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal)
                            .Where(k => method.ShapeTypes.ContainsKey(k))
                            .Select(k => method.ShapeTypes[k])
                            .ToDictionary(s => s.Name,
                                    method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));

            // Resolution order is the local value, then the base type's resolved value, then
            // false. For example, local null and base true gives true. The base's value is only
            // resolved if its own AfterSerialization ran earlier.
            this.NotRestrictedByPermissions = LocalNotRestrictedByPermissionsN ?? baseItemType?.NotRestrictedByPermissions ?? false;
            this.DefaultKind = LocalDefaultKindN ?? baseItemType?.DefaultKind ?? ItemKind.OBJ;
            // Only connection item types collect source and target types. For other kinds, these
            // dictionaries are filled only from the other side.
            if (this.DefaultKind == ItemKind.CXN)
            {
                foreach (var connection in OrderedConnections)
                {
                    // For example, if this type is "Flow" and a connection runs from "Task" to
                    // "Event", then "Task" becomes a source here and "Event" a target. Keys the
                    // method doesn't know are ignored.
                    if (!this._sourceItemTypes.ContainsKey(connection.SourceKey) && method.ItemTypes.ContainsKey(connection.SourceKey))
                        this._sourceItemTypes.Add(connection.SourceKey, method.ItemTypes[connection.SourceKey]);
                    if (!this._targetItemTypes.ContainsKey(connection.TargetKey) && method.ItemTypes.ContainsKey(connection.TargetKey))
                        this._targetItemTypes.Add(connection.TargetKey, method.ItemTypes[connection.TargetKey]);
                }
                // Adds the back-links, so "Task" lists "Flow" as a target and "Event" lists "Flow"
                // as a source. The ContainsKey checks keep a repeated run from throwing.
                foreach (var sourceItemType in this._sourceItemTypes.Values.Cast<ItemType>())
                {
                    if (!sourceItemType._targetItemTypes.ContainsKey(this.Name))
                        sourceItemType._targetItemTypes.Add(this.Name, this);
                }
                foreach (var targetItemType in this._targetItemTypes.Values.Cast<ItemType>())
                {
                    if (!targetItemType._sourceItemTypes.ContainsKey(this.Name))
                        targetItemType._sourceItemTypes.Add(this.Name, this);
                }
            }
        }

        /// <summary>
        /// Sets both sides of the link in one step. The indexer replaces any earlier entry with the
        /// same name instead of throwing.
        /// </summary>
        internal void AddSourceItemType(ItemType sourceItemType)
        {
            _sourceItemTypes[sourceItemType.Name] = sourceItemType;
            sourceItemType._targetItemTypes[this.Name] = this;
        }

        /// <summary>
        /// The mirror of AddSourceItemType: this type gains the target, and the target gains this
        /// type as a source.
        /// </summary>
        internal void AddTargetItemType(ItemType targetItemType)
        {
            _targetItemTypes[targetItemType.Name] = targetItemType;
            targetItemType._sourceItemTypes[this.Name] = this;
        }
    }
}
