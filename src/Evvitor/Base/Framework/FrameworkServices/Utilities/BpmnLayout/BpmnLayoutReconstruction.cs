// Stands in for the BPMN 2.0 diagram-layout reconstruction engine that StorageUtility.HealSwimLaneForItemTypes uses
// and that exists nowhere in the project or in any served package: BpmnParser with its scan pattern builder, the
// reconstructed DiagramLayout of ShapeNodes with its paths, TrackingHoveringLogic, LocationChange, the BPMN 2.0
// Definitions, MetaModel and ArtifactItemKind names, and the forced-position shapes of a diagram. Only the members
// that HealSwimLaneForItemTypes calls. It reconstructs no layout: the layout has no vertex, so the method's own
// check (a vertex for every shape of the diagram plus one) finds it incomplete and heals nothing.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities.BpmnLayout
{
    /// <summary>The BPMN 2.0 type names of the scan patterns and layout vertices.</summary>
    public static class Definitions
    {
        public const string BPMN20_NS = "http://www.omg.org/spec/BPMN/20100524/MODEL";
        public const string MTX_BPMN20_NS = "MTX_BPMN20_";
        public const string MTX_BPMN20_EXCL_GATEWAY = MTX_BPMN20_NS + "EXCL_GATEWAY";
        public const string MTX_BPMN20_LANE = MTX_BPMN20_NS + "LANE";
        public const string MTX_BPMN20_MAP = MTX_BPMN20_NS + "MAP";
        public const string MTX_BPMN20_MAP_BEGIN = MTX_BPMN20_NS + "MAP_BEGIN";
        public const string MTX_BPMN20_ORG_UNIT = MTX_BPMN20_NS + "ORG_UNIT";
        public const string MTX_BPMN20_OUTPUTSET = MTX_BPMN20_NS + "OUTPUTSET";
        public const string MTX_BPMN20_POOL = MTX_BPMN20_NS + "POOL";
        public const string MTX_BPMN20_PROCESS = MTX_BPMN20_NS + "PROCESS";
        public const string MTX_BPMN20_PROCESS_DOCUMENTATION = MTX_BPMN20_NS + "PROCESS_DOCUMENTATION";
        public const string MTX_BPMN20_SHARED_POOL = MTX_BPMN20_NS + "SHARED_POOL";
        public const string MTX_BPMN20_SUBPROCESS = MTX_BPMN20_NS + "SUBPROCESS";
    }

    /// <summary>The BPMN 2.0 artifacts, whose item types are named after them.</summary>
    public enum ArtifactItemKind
    {
        Group,
        TextAnnotation
    }

    public static class MetaModel
    {
        public static class ItemTypes
        {
            public static class NominalType
            {
                /// <summary>The type name of a BPMN element of the namespace, e.g. MTX_BPMN20_Group.</summary>
                public static string ForBpmn(string ns, string name)
                {
                    return (ns == Definitions.BPMN20_NS ? Definitions.MTX_BPMN20_NS : ns) + name;
                }
            }
        }
    }

    public class BpmnParser
    {
        /// <summary>Reconstructs no layout: the result has no vertex.</summary>
        public DiagramLayout ReconstructLayout(IDiagram diagram, DiagramLayoutScanPattern scanPattern)
        {
            return new DiagramLayout();
        }

        /// <summary>Collects the item types that a layout scan recognises.</summary>
        public class DiagramLayoutScanPatternBuilder
        {
            private readonly DiagramLayoutScanPattern _pattern = new DiagramLayoutScanPattern();

            public DiagramLayoutScanPatternBuilder ForItemType(string itemType, string bpmnType, bool useFallback)
            {
                _pattern.ItemTypes[itemType] = bpmnType;
                return this;
            }

            public DiagramLayoutScanPatternBuilder ForItemTypes(params string[] itemTypes)
            {
                return ForItemTypes((IEnumerable<string>)itemTypes);
            }

            public DiagramLayoutScanPatternBuilder ForItemTypes(IEnumerable<string> itemTypes)
            {
                foreach (var itemType in itemTypes)
                {
                    _pattern.ItemTypes[itemType] = itemType;
                }
                return this;
            }

            public DiagramLayoutScanPatternBuilder ForItemTypesMapByConnectionType(Dictionary<string, string> itemConnectionMapping)
            {
                return ForItemTypes((itemConnectionMapping ?? new Dictionary<string, string>()).Keys);
            }

            public DiagramLayoutScanPatternBuilder AnchoredWithinItemType(string itemType, string bpmnType)
            {
                _pattern.AnchorItemType = itemType;
                return ForItemType(itemType, bpmnType, false);
            }

            public DiagramLayoutScanPatternBuilder WithIgnoredItemTypes(IEnumerable<string> ignoredItemTypes)
            {
                _pattern.IgnoredItemTypes.UnionWith(ignoredItemTypes ?? Enumerable.Empty<string>());
                return this;
            }

            public DiagramLayoutScanPattern Build()
            {
                return _pattern;
            }
        }
    }

    public class DiagramLayoutScanPattern
    {
        public string AnchorItemType { get; set; }

        public HashSet<string> IgnoredItemTypes { get; } = new HashSet<string>();

        /// <summary>The recognised item types with their BPMN type.</summary>
        public Dictionary<string, string> ItemTypes { get; } = new Dictionary<string, string>();
    }

    /// <summary>A reconstructed layout: its vertices are the shapes of the diagram.</summary>
    public class DiagramLayout
    {
        private readonly List<ShapeNode> _vertices = new List<ShapeNode>();

        public int VertexCount => _vertices.Count;

        /// <summary>Nothing to compute: the layout has no edge.</summary>
        public void ComputeCyclePaths(ShapeNode start)
        {
        }

        public IEnumerable<LayoutPath> PathsTo(ShapeNode node)
        {
            return Enumerable.Empty<LayoutPath>();
        }

        /// <summary>The vertices inside the container shape.</summary>
        public IEnumerable<ShapeNode> VerticesOf(IShape container)
        {
            return _vertices.Where(v => v.Container == container);
        }

        public IEnumerable<ShapeNode> VerticesOfType(params string[] itemTypes)
        {
            return _vertices.Where(v => itemTypes.Contains(v.Item?.Type));
        }
    }

    public class LayoutPath
    {
        public int PathWeight { get; set; }
    }

    /// <summary>A shape of the layout, with the nodes it aggregates (contains).</summary>
    public class ShapeNode
    {
        public RectangleF Bounds => new RectangleF(Shape.Position, Shape.Size);

        public IShape Container { get; set; }

        public int ContainerLevel { get; set; }

        public IItem Item => Shape.Item;

        public IShape Shape { get; set; }

        public List<ShapeNode> Children { get; } = new List<ShapeNode>();

        public IEnumerable<ShapeNode> AggregatedNodes()
        {
            return Children.SelectMany(c => c.AggregatedNodes()).Prepend(this);
        }

        public ContentArea ContentRectangle()
        {
            return new ContentArea { BoardersShapeType = Shape.Type };
        }

        public class ContentArea
        {
            /// <summary>The type of the shape that borders the content.</summary>
            public string BoardersShapeType { get; set; }
        }
    }

    /// <summary>A shape moved into a container by the layout healing.</summary>
    public class LocationChange : IStorable
    {
        public IDiagram Diagram { get; set; }

        public string ItemType { get; set; }

        public IShape Shape { get; set; }

        public bool IsPersistent => Shape.IsPersistent;

        public bool IsTransient => Shape.IsTransient;

        public IPrimaryKey PrimaryKey => Shape.PrimaryKey;

        public IStorage Storage => Shape.Storage;
    }

    public static class TrackingHoveringLogic
    {
        /// <summary>No change: without a reconstructed layout no shape hovers over a container.</summary>
        public static IEnumerable<IStorable> VirtualHovering(IStorage storage, IDiagram diagram, IShape shape, IShape container, IEnumerable<IShape> forcedPositionShapes)
        {
            return Enumerable.Empty<IStorable>();
        }
    }

    public static class DiagramLayoutUtility
    {
        /// <summary>None: without a reconstructed layout no shape has a forced position.</summary>
        public static IEnumerable<IShape> GetForcedPositionShapes(this IDiagram diagram)
        {
            return Enumerable.Empty<IShape>();
        }
    }
}
