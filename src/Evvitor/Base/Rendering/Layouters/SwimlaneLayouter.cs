/*
 * Lays out flow diagrams in swimlanes using an external COM flow layouter. Layout collects the
 * structure shapes (events, functions, rules, connectors and unknown kinds), sorts them, assigns
 * them to lanes from the lane detection provider, and adds them to the layouter as pooled nodes
 * with predecessor lists. Once the layouter has computed node positions, pool sizes and edge
 * routes, the results are written to the provided shapes and connection shapes. A grid of lane
 * background cells with caption shapes is then generated. Initialize reads the settings once and
 * fixes colours, spacing, compression levels and whether lanes are rendered at all. Without lanes,
 * the whole job goes to a separate layouter from LayouterFactory.
 */
using P_und_Z_CL32Lib;

using Svg.Css;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Rendering.Layouters;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using ILayouter = P_und_Z_CL32Lib.ILayouter;
using Match = System.Text.RegularExpressions.Match;

namespace Evvitor.Base.Rendering.Layouters
{
  /// <summary>
  /// Implements IDiagramLayouter for the swimlane case. NeedsPrecalculatedLayout is false, so
  /// positions are computed here rather than taken from an earlier pass.
  /// </summary>
  internal class SwimlaneLayouter : IDiagramLayouter
  {
    /// <summary>
    /// Names of the two fixed pools that every lane layout contains. The header pool holds the
    /// caption cells and the body pool holds the structure shapes, and real lanes cross both at
    /// right angles.
    /// </summary>
    private const string BODY_LANE = "__BODY__";
    private const string HEAD_LANE = "__HEAD__";
    /// <summary>
    /// COM Boolean values as the layouter expects them, where true is -1.
    /// </summary>
    private const int VBA_FALSE = 0, VBA_TRUE = -1;
    /// <summary>
    /// Shared invisible brush and pen for the caption shapes laid over header cells, so only their
    /// attribute text shows.
    /// </summary>
    private static readonly BrushInfo _transparentBrushInfo = new BrushInfo(BrushType.None, null, Color.Transparent, null);
    private static readonly PenInfo _transparentPenInfo = new PenInfo(DashStyle.Solid, 0, Color.Transparent);
    private Color _bodyLaneColor1;
    private Color _bodyLaneColor2;
    private Color _borderColor;
    private Color _connectionColor;
    /// <summary>
    /// Compression levels and spacing built in Initialize. Layout strips bits only from local
    /// copies, so this field keeps the configured values between calls.
    /// </summary>
    private FlowCustomLayoutRenderer.FlowCfgInfo _flowCfgInfo;
    private FontInfo _headerFont;
    private Color _headerLaneColor1;
    private Color _headerLaneColor2;
    /// <summary>
    /// Set in Initialize. When false, Layout skips all lane handling and delegates to the generic
    /// process layouter.
    /// </summary>
    private bool _renderLanes;

    /// <summary>
    /// Rejects null settings and then reads all configuration once. No field changes after
    /// construction, so Layout can be called repeatedly with the same configuration.
    /// </summary>
    public SwimlaneLayouter(SettingsBase settings)
    {
      if (settings is null)
        throw new ParameterException(nameof(settings), ".ctor");

      Initialize(settings);
    }

    /// <summary>
    /// Builds the instance from the fixed settings below.
    /// </summary>
    public SwimlaneLayouter()
      : this(CreateFallbackSettings()) { }

    public bool NeedsPrecalculatedLayout => false;

    /// <summary>
    /// These settings have no RenderLanes, colour, spacing or compression entry, so Initialize
    /// falls back to its defaults for all of them and lanes are rendered.
    /// </summary>
    private static SettingsBase CreateFallbackSettings()
    {
      return new SettingsBase
      {
        Settings =
        {
          new KeyValueSetting { Name = "ShapeIntralaneOffsetAttribute", Value = "ATX_BARCHART_INTRALANEOFFSET" },
          new KeyValueSetting { Name = "ConnectionMinimumOrthogonalDistance", Value = "30" },
          new KeyValueSetting
          {
            Name = "AllowedShapeTypes",
            Value = "ST_FUNC STX_EV_START STX_EV_END STX_EV_INTERMEDIATE"
          },
          new KeyValueSetting { Name = "LaneOrthogonalDistance", Value = "150" }
        }
      };
    }

    /// <summary>
    /// Builds a transparent rectangle over the given cell that only carries the item and, through
    /// the lane info, its attribute displays. ZIndex 2 puts it above connections (1) and lane cells
    /// (0).
    /// </summary>
    private static IShape CreateShape(IDiagramLayoutControlling diagram, RectangleF shapeRect, IItem item,
      ILaneInfo laneInfo)
    {
      var shape = diagram.Storage.CreateTransientShape();
      shape.Diagram = diagram;
      shape.Item = item;
      shape.Position = new PointF(shapeRect.X, shapeRect.Y);
      shape.ZIndex = 2;
      shape.Type = "RECTANGLE";
      shape.Pen = _transparentPenInfo;
      shape.Brush = _transparentBrushInfo;
      shape.Size = shapeRect.Size;

      laneInfo?.CreateAttributeDisplays(shape);
      return shape;
    }

    /// <summary>
    /// Creates a transient text item. With an entity, it takes the type of the entity's item and
    /// links the entity and its proxy. Without one, the type is RECTANGLE and no link is made. The
    /// link is only set when storage returns a RenderItem.
    /// </summary>
    private static IItem CreateTextItem(ContextToken contextToken, IStorage storage, IEntity entity)
    {
      var entityItem = entity is null ? null : StorageUtility.GetItemOfEntity(entity);
      var newItem = StorageUtility.EnsureOriginKey(storage.CreateTransientItem(ItemKind.TXT));
      newItem.Type = entityItem?.Type ?? "RECTANGLE";
      if (newItem is RenderItem notBlankItem && entity is not null)
      {
        notBlankItem.BaseEntity = entity;
        notBlankItem.BaseProxy = ProxyBase.Get(contextToken.Context, entity);
      }

      return newItem;
    }

    /// <summary>
    /// Only RenderShape carries Fixation. Null and other shape kinds are ignored without error.
    /// </summary>
    private static void SetFixation(IShape shape, Fixation fixation)
    {
      if (shape is null)
        return;

      if (shape is not RenderShape shapeWithFixationProp)
        return;

      shapeWithFixationProp.Fixation = fixation;
    }

    /// <summary>
    /// Picks the header or body plane type from the lane kind, with default lanes taking precedence
    /// over supplemental ones. Nothing is set for a null shape, a shape that is not a RenderShape,
    /// or null lane info.
    /// </summary>
    private static void SetPlaneType(IShape shape, bool isHeader, ILaneInfo laneInfo)
    {
      if (shape is null)
        return;

      if (shape is not RenderShape shapeWithPlaneTypeProp)
        return;

      if (laneInfo is null)
        return;

      PlaneTypes headerPlaneType, bodyPlaneType;

      if (laneInfo.IsDefault)
      {
        headerPlaneType = PlaneTypes.DefaultHeader;
        bodyPlaneType = PlaneTypes.DefaultBody;
      }
      else if (laneInfo.IsSupplementalLane)
      {
        headerPlaneType = PlaneTypes.SupplementalHeader;
        bodyPlaneType = PlaneTypes.SupplementalBody;
      }
      else
      {
        headerPlaneType = PlaneTypes.Header;
        bodyPlaneType = PlaneTypes.Body;
      }

      shapeWithPlaneTypeProp.PlaneType = isHeader ? headerPlaneType : bodyPlaneType;
    }

    /// <summary>
    /// Returns the passed diagram when it already supports layout control, otherwise a new
    /// RenderDiagram wrapper around it. Shapes from the ShapesProvider receive the final positions,
    /// while the diagram's own shapes define the structure and the connections.
    /// </summary>
    public virtual IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken,
      LayouterProviders providers)
    {
      if (primaryDiagram is null)
      {
        throw new ArgumentNullException(nameof(primaryDiagram));
      }

      if (contextToken is null)
      {
        throw new ArgumentNullException(nameof(contextToken));
      }

      // Missing providers give the default orientation. Only Horizontal counts as horizontal;
      // every other value takes the vertical branches below.
      var orientation = providers?.OrientationProvider?.GetOrientation(primaryDiagram) ?? default;
      var releaseBehaviour = contextToken.Context.Behaviours.ReleaseBehaviour;
      var diagram = primaryDiagram as IDiagramLayoutControlling ??
                    new RenderDiagram(primaryDiagram, contextToken.Context.Method,
                      primaryDiagram.Type, contextToken);

      // From here on primaryDiagram and diagram are the same object, so later GetShapes calls read
      // the wrapper.
      primaryDiagram = diagram;

      var shapes = (providers?.ShapesProvider?.Apply(diagram, contextToken) ??
                    diagram.GetShapes()).ToList();
      var method = contextToken.Context.Method;
      // Without lanes, the generic layouter does the whole layout with the configured compression
      // levels cast to short, and all steps below are skipped.
      if (!_renderLanes)
      {
        LayouterFactory.CreateLayouter(new LayoutingHelper.LayouterLicense(LicenseService.VirtualLicenseKey),
            LayoutingHelper.GetLayoutConfiguration(primaryDiagram, contextToken))
          .LayoutProcessDiagram(diagram, orientation == Orientation.Horizontal, (short)_flowCfgInfo.HorizontalCompressionLevels, (short)_flowCfgInfo.VerticalCompressionLevels);

        diagram.IsLayouted = true;
        return diagram;
      }

      var laneDetectionProvider = providers?.LaneDetectionProvider;
      var diagramLaneInfo = _renderLanes ? laneDetectionProvider?.GetLaneInfo(primaryDiagram, contextToken) : null;
      // Zero detected lanes later means all positions are shifted by the origin of the body pool.
      var laneCount = diagramLaneInfo?.LaneInfos?.Count ?? 0;
      var isHorizontal = orientation == Orientation.Horizontal;
      // Keyed by primary key so that edge endpoints and lane members can be resolved to their
      // ObjectShape. orderedStructureShapes keeps the sort order, which later defines the flow
      // node indexes.
      var structureObjectShapes = new SortedDictionary<IPrimaryKey, ObjectShape>();
      var orderedStructureShapes = new List<IShape>();
      var patchedShapes = new List<CxnShape>();
      foreach (var shape in primaryDiagram.GetShapes())
      {
        // Only the listed basic types become layout nodes. A shape of any other type is not added
        // here and takes part only as a connection between nodes.
        var basicShapeType = FlowCustomLayoutRenderer.GetBasicShapeType(shape, out var hasCommentRules);

        switch (basicShapeType)
        {
          case FlowCustomLayoutRenderer.BasicShapeType.Event:
          case FlowCustomLayoutRenderer.BasicShapeType.Rule:
          case FlowCustomLayoutRenderer.BasicShapeType.Function:
          case FlowCustomLayoutRenderer.BasicShapeType.VAC:
          case FlowCustomLayoutRenderer.BasicShapeType.AND:
          case FlowCustomLayoutRenderer.BasicShapeType.OR:
          case FlowCustomLayoutRenderer.BasicShapeType.XOR:
          case FlowCustomLayoutRenderer.BasicShapeType.Unknown:
            // A provided shape with the same origin key receives the final position; if the
            // provider has none, the original shape is moved itself. A repeated primary key
            // overwrites the dictionary entry, while the list keeps both shapes.
            structureObjectShapes[shape.PrimaryKey] =
              new ObjectShape
              {
                ProvidedShape = shapes.FirstOrDefault(s => s.OriginKey == shape.OriginKey) ?? shape,
                OriginalShape = shape, BasicShapeType = basicShapeType,
                OriginalShapeType = FlowCustomLayoutRenderer.DetermineShapeType(shape, method)
              };
            orderedStructureShapes.Add(shape);
            break;
        }
      }

      // With no structure shapes the diagram is returned unchanged, and IsLayouted is not set.
      if (orderedStructureShapes.Count == 0)
      {
        return diagram;
      }

      // The sort direction depends on the orientation and on whether the method stores a
      // persistent layout. The resulting order decides the predecessor indexes and the flow node
      // numbers.
      var sorter =
        new DiagramShapesSorter(primaryDiagram, isHorizontal, method.HasPersistentLayout(primaryDiagram));
      orderedStructureShapes.Sort(sorter);
      var ordererdObjectShapes = new List<ObjectShape>();

      foreach (var orderedStructureShape in orderedStructureShapes)
      {
        ordererdObjectShapes.Add(structureObjectShapes[orderedStructureShape.PrimaryKey]);
      }


      // The two fixed pools are ColumnLike in horizontal diagrams and RowLike in vertical ones.
      // Real lanes get the opposite orientation, so each lane crosses both pools.
      var laneShapes = new SortedDictionary<string, LaneShape>
      {
        [HEAD_LANE] = new(HEAD_LANE, isHorizontal ? LaneOrientation.ColumnLike : LaneOrientation.RowLike, 0, null),
        [BODY_LANE] = new(BODY_LANE, isHorizontal ? LaneOrientation.ColumnLike : LaneOrientation.RowLike, 0, null)
      };
      var laneShapeCounter = 0;
      // Predecessors are found two steps back: from the shape to its incoming connection, then to
      // that connection's source. They are written as comma-separated positions in the sorted
      // list, and sources that are not structure shapes are dropped. Example: if the shapes at
      // positions 0 and 2 lead into this one, the string is "0,2".
      foreach (var objectShape in ordererdObjectShapes)
      {
        objectShape.Predecessors = string.Join(",",
          objectShape.OriginalShape.GetSourceShapes().SelectMany(s => s.GetSourceShapes()).Where(s =>
            structureObjectShapes.ContainsKey(s.PrimaryKey)).Select(s => orderedStructureShapes.IndexOf(s)));
      }

      if (diagramLaneInfo is not null)
      {
        foreach (var laneInfo in diagramLaneInfo.LaneInfos)
        {
          // The lane key lists the lane's entity keys one per line, so lane infos with the same
          // entities share a single LaneShape.
          var laneKey = new StringBuilder();
          foreach (var entity in laneInfo.Key.Entities)
          {
            laneKey.AppendLine(entity.PrimaryKey.ToKeyString());
          }

          // A lane that holds a diagram note gets an extra marker line, so it never merges with a
          // lane that has the same entities but no note.
          if (laneInfo.Value.Values.Any(s => s.Type.Equals("STX_DIAGRAM_NOTE")))
          {
            laneKey.AppendLine("##NoteLane##");
          }

          // Trimming removes the line break after the last entry. A lane with no entities and no
          // note gets the empty key.
          var key = laneKey.ToString().Trim(' ', '\r', '\n');
          if (!laneShapes.ContainsKey(key))
          {
            // Internal names Lane0, Lane1 and so on follow the order in which distinct keys first
            // appear. When a release behaviour exists, RelevantItems holds the last released
            // version of each entity.
            laneShapes.Add(key,
              new LaneShape($"Lane{laneShapeCounter}", isHorizontal ? LaneOrientation.RowLike : LaneOrientation.ColumnLike, laneShapeCounter, laneInfo.Key)
              {
                RelevantItems = new List<IEntity>(laneInfo.Key.Entities.Select(entity => releaseBehaviour?.GetLastVersionEntity(entity, contextToken) ?? entity))
              });
            laneShapeCounter++;
          }

          // Every shape listed in a lane must be a collected structure shape, otherwise the
          // indexer throws KeyNotFoundException. Horizontal diagrams store the lane as the column
          // id, vertical ones as the row id, and the body pool takes the other id.
          foreach (var laneShape in laneInfo.Value.Values)
          {
            structureObjectShapes[laneShape.PrimaryKey].ColumnId = isHorizontal ? laneShapes[key].InternalName : BODY_LANE;
            structureObjectShapes[laneShape.PrimaryKey].RowId = isHorizontal ? BODY_LANE : laneShapes[key].InternalName;
          }
        }
      }
      else
      {
        // Without lane detection, all shapes share one lane with the empty key, named Lane0 and
        // without lane info.
        var key = new StringBuilder().ToString().Trim(' ', '\r', '\n');
        if (!laneShapes.ContainsKey(key))
        {
          laneShapes.Add(key,
            new LaneShape($"Lane{laneShapeCounter}", isHorizontal ? LaneOrientation.RowLike : LaneOrientation.ColumnLike, laneShapeCounter, null)
            {
              RelevantItems = new List<IEntity>()
            });
          laneShapeCounter++;
        }

        // Every structure shape is assigned to that single lane and to the body pool.
        foreach (var entity in structureObjectShapes.Values)
        {
          entity.ColumnId = isHorizontal ? laneShapes[key].InternalName : BODY_LANE;
          entity.RowId = isHorizontal ? BODY_LANE : laneShapes[key].InternalName;
        }
      }

      // sort lanes for internal output in order to ensure order on table
      var tmpLaneShapes = laneShapes;
      // The dictionary's default string comparer now orders the lanes by internal name, together
      // with the two fixed pools. Under this comparer, for example, Lane10 sorts before Lane2.
      laneShapes = new SortedDictionary<string, LaneShape>();
      foreach (var laneShape in tmpLaneShapes.Values)
      {
        laneShapes[laneShape.InternalName] = laneShape;
      }


      // A null layouter is reported as a LicenseException. The outer finally drops the node
      // references and releases the layouter even if layouting throws.
      P_und_Z_CL32Lib.ILayouter layouter = FlowCustomLayoutRenderer.CreateLayouter() ?? throw new System.ComponentModel.LicenseException(typeof(P_und_Z_CL32Lib.ILayouter));
      try
      {
        var flow = (IFlow)layouter.Flow();
        var nodeCount = 0;
        // Die Flowknoten vorbereiten : Knoten mit Predecessors hinzufügen
        foreach (var structureShape in orderedStructureShapes)
        {
          // Nodes are added in sorted order, so FlowNodeIndex equals the position used in the
          // predecessor strings. The source and target indexes the layouter reports for edges map
          // back through the same number.
          var objectShape = structureObjectShapes[structureShape.PrimaryKey];
          object flowNode = null;
          var size = objectShape.ProvidedShape.Size;
          // The layouter always runs a vertical layout, so vertical diagrams pass width and height
          // swapped and also swap the two pool ids. As a result the lane id lands in the same
          // argument in both orientations. Sizes are truncated to short.
          flowNode = isHorizontal
        ? flow.AddFlowNodePooled(-1, -1, (short)size.Width, (short)size.Height, objectShape.GetNodeClass(layouter),
          objectShape.Predecessors, string.Empty, objectShape.ColumnId, objectShape.RowId)
        : flow.AddFlowNodePooled(-1, -1, (short)size.Height, (short)size.Width, objectShape.GetNodeClass(layouter),
          objectShape.Predecessors, string.Empty, objectShape.RowId, objectShape.ColumnId);
          objectShape.FlowNode = (IFlowNode)flowNode;
          objectShape.FlowNode.NodeName = structureShape.GetDebuggingName();
          objectShape.FlowNodeIndex = nodeCount++;
          flowNode = null;
        }

        // Each real lane gets an extra node in the header pool, sized to its caption text, so the
        // layouter reserves room for the caption. The two fixed pools get no such node.
        foreach (var lane in laneShapes.Values)
        {
          if (lane.InternalName == HEAD_LANE || lane.InternalName == BODY_LANE)
            continue;
          // determine lane size to allow for easier rendering at a later point
          var laneHeaderSize = SizeF.Empty;
          // The 1×1 bitmap only supplies a Graphics object for MeasureString. The font is created
          // per lane and disposed right away.
          using (var bitmap = new Bitmap(1, 1))
          {
            using (var graphics = Graphics.FromImage(bitmap))
            {
              using (var headerFont = _headerFont.ToFont())
              {
                laneHeaderSize = graphics.MeasureString(
                  lane.GetDisplayName(ExternalServices.GetDataCulture(), isHorizontal), headerFont, int.MaxValue, StringFormat.GenericTypographic);
              }
            }
          }

          // dirty hack to ensure lanes are not compressed
          var requestedRow = isHorizontal ? lane.InternalName : HEAD_LANE;
          var requestedColumn = isHorizontal ? HEAD_LANE : lane.InternalName;
          // Dimension is in points, but needs to be in milimeters for the output
          if (isHorizontal)
          {
            // Example: a caption 36 points wide gives 36 / 72 * 254 = 127, truncated to short.
            // Width and height are swapped for vertical diagrams, as they are for structure nodes.
            flow.AddFlowNodePooled(-1, -1, (short)(laneHeaderSize.Width / 72 * 254), (short)(laneHeaderSize.Height / 72 * 254),
              layouter.NcOther, string.Empty, string.Empty, requestedRow, requestedColumn);
          }
          else
          {
            flow.AddFlowNodePooled(-1, -1, (short)(laneHeaderSize.Height / 72 * 254), (short)(laneHeaderSize.Width / 72 * 254),
              layouter.NcOther, string.Empty, string.Empty, requestedColumn, requestedRow);
          }
        }

        var columns = (IFlowPoolList)flow.FlowColumnPoolList();
        var rows = (IFlowPoolList)flow.FlowRowPoolList();
        // The header pool is placed before the body pool in the row order.
        rows.SetOrder($"{HEAD_LANE};{BODY_LANE}", VBA_FALSE);
        // A column order is only set when the lane infos are marked as sorted.
        if (diagramLaneInfo != null && diagramLaneInfo.IsSorted)
        {
          // sort all non-default lanes (default lanes need to be protected, otherwise free form placement is broken
          var allLaneNames = laneShapes.Values.Select(v => v.InternalName)
              .Where(n => !n.In(HEAD_LANE, BODY_LANE));
          columns.SetOrder(string.Join(";", allLaneNames), VBA_FALSE);
        }

        // prepare layouting
        var layoutConfig = (IFlowCfg)layouter.FlowCfg();
        // Local copies, so that stripping bits for large diagrams does not change the configured
        // field.
        var horizontalCompressionLevels = _flowCfgInfo.HorizontalCompressionLevels;
        var verticalCompressionLevels = _flowCfgInfo.VerticalCompressionLevels;
        // huge files have a very big cost in compressed layout which has to be computed evenso we just disable
        // it on diagrams with more than 150 (arbitrarily chosen) shapes which might exist on a swimlane diagram
        if (orderedStructureShapes.Count > 150)
        {
          // x ^= x & mask clears exactly the mask bits. Example: with Cl1 to Cl5 set, the AND
          // picks Cl5 and the XOR removes it, leaving Cl1 to Cl4. A level without Cl5 and Cl6
          // stays unchanged.
          horizontalCompressionLevels ^=
                horizontalCompressionLevels & (FlowCustomLayoutRenderer.CompressionLevels.Cl5 |
                                  FlowCustomLayoutRenderer.CompressionLevels.Cl6);
          verticalCompressionLevels ^=
                verticalCompressionLevels & (FlowCustomLayoutRenderer.CompressionLevels.Cl5 |
                                FlowCustomLayoutRenderer.CompressionLevels.Cl6);
        }
        // Each set enum flag is translated into the layouter's own constant for that level, and
        // the constants are added up. The cast to byte keeps only the low 8 bits of each constant.
        short horizontalCompressionLevelsBase = 0, verticalCompressionLevelsBase = 0;
        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl1) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl1)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl1;
        }

        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl2) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl2)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl2;
        }

        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl3) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl3)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl3;
        }

        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl4) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl4)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl4;
        }

        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl5) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl5)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl5;
        }

        if ((horizontalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl6) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl6)
        {
          horizontalCompressionLevelsBase += (byte)layouter.Cl6;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl1) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl1)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl1;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl2) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl2)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl2;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl3) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl3)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl3;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl4) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl4)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl4;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl5) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl5)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl5;
        }

        if ((verticalCompressionLevels & FlowCustomLayoutRenderer.CompressionLevels.Cl6) ==
            FlowCustomLayoutRenderer.CompressionLevels.Cl6)
        {
          verticalCompressionLevelsBase += (byte)layouter.Cl6;
        }

        layoutConfig.HorizontalCompressionLevels = horizontalCompressionLevelsBase;
        layoutConfig.VerticalCompressionLevels = verticalCompressionLevelsBase;
        layoutConfig.LaneSpacing = _flowCfgInfo.LaneSpacing;
        layoutConfig.PoolSpacing = _flowCfgInfo.PoolSpacing;
        // Always set to vertical. Orientation is handled instead by the width/height and X/Y swaps
        // made for vertical diagrams.
        layoutConfig.UseVerticalLayout = VBA_TRUE;
        layoutConfig.EdgeSeparationSpace = 8;
        // Die Folgeknoten im Flowdiagramm setzen
        flow.EvolveNodeSuccsFromPredecs();
        // Sortierung der Folgeknoten der Ergebnisknoten festlegen
        if (layouter.Version - 0.005f > 3.95f)
          flow.SortFlowNodeSuccessors(layoutConfig, layouter.SortAscendingLaneconform);
        // Version 4.1 and later take the sub-path depth as a property; older versions take it
        // through the Ex method.
        if (layouter.Version >= 4.1f)
          layoutConfig.PathSplitCoordinateIncrement = flow.CalculateSubPathDepthEx();
        else
          layoutConfig.PathSplitCoordinateIncrementEx(flow.CalculateSubPathDepth());
        if (layouter.Version >= 4.2f)
        {
          layoutConfig.ReturnEdgeDetection = layouter.ReturnEdgeDetectionReverseMainDirectionSideEntrance;
        }

        //// Eigentliches Layouten
        flow.CalculateBasicLayout(layoutConfig);
        //// Kantenführung festlegen
        flow.AddAutomaticFlowEdges(layoutConfig);
        //// Optimieren der Höhe und der Breite des Ergebnisdiagrammes
        // horizontal und vertical CompressionLevel um Bit 5 verringern, damit das OrderNumeralBit nicht mit angewandt wird
        var cmpLevelH = layoutConfig.HorizontalCompressionLevels;
        var cmpLevelV = layoutConfig.VerticalCompressionLevels;
        // Bit 32 is split off for a separate pass. Example: level 47 has bit 32 set, so the first
        // pass runs with 15, and a later pass runs with 47 - 15 = 32 alone.
        var orderNumeralBitSetH = (cmpLevelH & 32) == 32;
        var orderNumeralBitSetV = (cmpLevelV & 32) == 32;
        var newCompLevelH = orderNumeralBitSetH ? cmpLevelH - 32 : cmpLevelH;
        var newCompLevelV = orderNumeralBitSetV ? cmpLevelV - 32 : cmpLevelV;
        layoutConfig.HorizontalCompressionLevels = (short)newCompLevelH;
        layoutConfig.VerticalCompressionLevels = (short)newCompLevelV;
        flow.CompressHeight(layoutConfig);
        flow.CompressWidth(layoutConfig);
        // Each direction whose bit 32 was set gets a second pass with only that bit. The order of
        // CompressHeight and CompressWidth differs between the four cases.
        if (orderNumeralBitSetV && orderNumeralBitSetH)
        {
          layoutConfig.VerticalCompressionLevels = (short)(cmpLevelV - newCompLevelV);
          flow.CompressHeight(layoutConfig);
          flow.CompressWidth(layoutConfig);
          layoutConfig.HorizontalCompressionLevels = (short)(cmpLevelH - newCompLevelH);
          flow.CompressWidth(layoutConfig);
        }
        else
        {
          if (orderNumeralBitSetV)
          {
            layoutConfig.VerticalCompressionLevels = (short)(cmpLevelV - newCompLevelV);
            flow.CompressHeight(layoutConfig);
            flow.CompressWidth(layoutConfig);
          }
          else
          {
            if (orderNumeralBitSetH)
            {
              layoutConfig.HorizontalCompressionLevels = (short)(cmpLevelH - newCompLevelH);
              flow.CompressWidth(layoutConfig);
              flow.CompressHeight(layoutConfig);
            }
            else
            {
              flow.CompressWidth(layoutConfig);
              flow.CompressHeight(layoutConfig);
            }
          }
        }

        // The full levels are restored before CalculateRealWorldCoordinates, so that call sees the
        // configured values.
        layoutConfig.HorizontalCompressionLevels = cmpLevelH;
        layoutConfig.VerticalCompressionLevels = cmpLevelV;
        //// Umrechnung in RealWorld Koordinaten
        flow.CalculateRealWorldCoordinates(layoutConfig);

        // pool/lane sizes are available at this point
        var bodyPos = new PointF(0, 0);
        // Every pool id the layouter returns must be a key in laneShapes, or the indexer throws.
        // In horizontal diagrams, column pools give X positions and widths and row pools give Y
        // positions and heights; vertical diagrams swap these roles. bodyPos collects the origin
        // of the body pool.
        for (short i = 0; i < flow.CountFlowColumnPools(); i++)
        {
          if (isHorizontal)
            bodyPos = SetColLaneValues(laneShapes, bodyPos, flow.FlowColumnPool(i),
              flow.get_ColumnPoolRealWorldPosition(i), flow.get_ColumnPoolRealWorldWidth(i));
          else
            bodyPos = SetRowLaneValues(laneShapes, bodyPos, flow.FlowColumnPool(i),
              flow.get_ColumnPoolRealWorldPosition(i), flow.get_ColumnPoolRealWorldWidth(i));
        }

        for (short i = 0; i < flow.CountFlowRowPools(); i++)
        {
          if (isHorizontal)
            bodyPos = SetRowLaneValues(laneShapes, bodyPos, flow.FlowRowPool(i),
              flow.get_RowPoolRealWorldPosition(i), flow.get_RowPoolRealWorldHeight(i));
          else
            bodyPos = SetColLaneValues(laneShapes, bodyPos, flow.FlowRowPool(i),
              flow.get_RowPoolRealWorldPosition(i), flow.get_RowPoolRealWorldHeight(i));
        }

        // With lanes, the offset stays zero and positions are kept as the layouter reports them.
        var layoutOffset = new PointF(0, 0);
        if (laneCount == 0)
        {
          // if no lanes are configured, the bodyPos offset is subtracted from all shapes
          layoutOffset = bodyPos;
        }

        // Vertical diagrams swap X and Y back, undoing the swap made when the nodes were added.
        // The new size comes from the original shape, while the node size came from the provided
        // shape.
        foreach (var objectShape in structureObjectShapes.Values)
        {
          if (isHorizontal)
          {
            objectShape.NewPosition = new PointF(objectShape.FlowNode.RealWorldX(flow) - layoutOffset.X,
              objectShape.FlowNode.RealWorldY(flow) - layoutOffset.Y);
          }
          else
          {
            objectShape.NewPosition = new PointF(objectShape.FlowNode.RealWorldY(flow) - layoutOffset.X,
              objectShape.FlowNode.RealWorldX(flow) - layoutOffset.Y);
          }

          objectShape.NewSize = objectShape.OriginalShape.Size;
        }
        // Patches besorgen und in die Liste 'Patches' schreiben
        var flowEdgeList = (IFlowEdgeList)flow.FlowEdgeList();
        try
        {
          // Each layouter edge is matched to the first diagram connection whose source and target
          // shapes contain the edge's endpoints, compared by origin key. A connection must be
          // found for every edge, or reading connectionShape.Size throws.
          for (short i = 0; i < flowEdgeList.Count(); i++)
          {
            var flowEdge = (IFlowEdge)flowEdgeList.FlowEdge(i);
            var sourceShape = structureObjectShapes.Values.Where(s => s.FlowNodeIndex == flowEdge.Source)
              .Select(s => s.OriginalShape).FirstOrDefault();
            var targetShape = structureObjectShapes.Values.Where(s => s.FlowNodeIndex == flowEdge.Target)
              .Select(s => s.OriginalShape).FirstOrDefault();
            var connectionShape = primaryDiagram.GetShapes().Where(s =>
                s.GetSourceShapes().Select(ss => ss.EnsureOriginKey().OriginKey)
                  .Contains(sourceShape.EnsureOriginKey().OriginKey) &&
                s.GetTargetShapes().Select(ss => ss.EnsureOriginKey().OriginKey)
                  .Contains(targetShape.EnsureOriginKey().OriginKey))
              .FirstOrDefault();

            // Route points come back in layouter coordinates and get the same swap and offset as
            // the nodes.
            var pts = (IPointList)flowEdge.RealWorldCoordinateList2(flow, layoutConfig);
            var cxnAnchorList = new List<PointF>();
            for (short j = 0; j < pts.Count(); j++)
            {
              if (isHorizontal)
              {
                cxnAnchorList.Add(new PointF(pts.get_x(j) - layoutOffset.X, pts.get_y(j) - layoutOffset.Y));
              }
              else
              {
                cxnAnchorList.Add(new PointF(pts.get_y(j) - layoutOffset.X, pts.get_x(j) - layoutOffset.Y));
              }
            }

            // The connection keeps its size. Its provided counterpart with the same origin key
            // receives the points later, or the connection itself if no counterpart exists.
            patchedShapes.Add(new CxnShape(connectionShape, connectionShape.Size,
              cxnAnchorList.ToArray(), shapes
                .FirstOrDefault(s => s.OriginKey == connectionShape
                  .OriginKey)));
          }
        }
        finally
        {
          flowEdgeList = null;
        }
      }
      finally
      {
        // Runs even when layouting fails, so the node references are dropped and the layouter's
        // COM object is released.
        foreach (var o in structureObjectShapes.Values)
        {
          o.FlowNode = null; // free the COM pointer
        }

        Marshal.ReleaseComObject(layouter);
        layouter = null;
      }

      // Shapes whose type DetermineShapeType could not resolve keep their old position and size.
      // The diagram's shapes are only changed here, after the layouter has been released.
      foreach (var objectShape in structureObjectShapes.Values)
      {
        if (objectShape.OriginalShapeType is null)
          continue;

        var provided = objectShape.ProvidedShape;
        provided.Position = objectShape.NewPosition;
        provided.Size = objectShape.NewSize;
        provided.HasShadow = objectShape.OriginalShape.HasShadow;
        provided.IsActive = objectShape.OriginalShape.IsActive;
      }

      // Fallback pen in the configured connection colour, used when the connection's shape type
      // defines no default pen.
      var defaultConnectionPenInfo =
        new PenInfo(null, null,
          _connectionColor); // gray or default

      // Pen precedence is the connection's own pen, then the first default pen of its shape type,
      // then the fallback. The route points go to the provided shape, and ZIndex 1 places
      // connections above lane cells and below caption shapes.
      foreach (var patchedShape in patchedShapes)
      {
        var provided = patchedShape.ProvidedShape;
        var originalShapeType = MethodHelper.GetShapeType(method, patchedShape.OriginalShape);
        var targetArrowInfo = patchedShape.OriginalShape.TargetArrow.IsEmpty
          ? originalShapeType.DefaultTargetArrow
          : patchedShape.OriginalShape.TargetArrow;

        var usingPenInfo = originalShapeType.DefaultPens.Count == 0
          ? defaultConnectionPenInfo
          : originalShapeType.DefaultPens[0];

        targetArrowInfo.Pen =
          patchedShape.OriginalShape.Pen.IsEmpty ? usingPenInfo : patchedShape.OriginalShape.Pen;

        provided.Points = patchedShape.NewPoints;
        provided.ZIndex = 1;
      }

      // More than two entries means at least one real lane exists besides the two fixed pools.
      if (_renderLanes && laneShapes.Count > 2)
      {
        var verticalLanes = new List<LaneShape>(laneShapes.Values.Where(l => l.Orientation == LaneOrientation.ColumnLike));
        var horizontalLanes = new List<LaneShape>(laneShapes.Values.Where(l => l.Orientation == LaneOrientation.RowLike));
        // The comparers cast the float difference to int, so lanes less than one unit apart
        // compare as equal. Example: 10.4 and 10.9 give (int)(-0.5) = 0.
        verticalLanes.Sort((left, right) => (int)(left.NewPosition.Y - right.NewPosition.Y));
        horizontalLanes.Sort((left, right) => (int)(left.NewPosition.X - right.NewPosition.X));

        var columnCount = 0;
        var horizontalRef = isHorizontal ? verticalLanes : horizontalLanes;
        var verticalRef = isHorizontal ? horizontalLanes : verticalLanes;
        // Builds a grid of cells by crossing each lane of one orientation with each lane of the
        // other, taking X and width from one and Y and height from the other. columnCount restarts
        // for each outer lane, so colours alternate within it. A cell is a header cell when its
        // outer lane is the header pool.
        foreach (var laneReference in horizontalRef)
        {
          foreach (var headerReference in verticalRef)
          {
            var referenceLane = isHorizontal ? headerReference : laneReference;
            var headerLane = isHorizontal ? laneReference : headerReference;
            CreateSimpleLane(contextToken, diagram, headerReference,
              new RectangleF(referenceLane.NewPosition.X, headerLane.NewPosition.Y, referenceLane.NewSize.Width, headerLane.NewSize.Height),
              columnCount, laneReference.InternalName == HEAD_LANE, isHorizontal ? Fixation.Horizontal : Fixation.Vertical);
            columnCount++;
          }
          columnCount = 0;
        }
      }

      diagram.IsLayouted = true;

      return diagram;
    }
    
    /// <summary>
    /// Adds one background cell at ZIndex 0, coloured by the parity of laneIndex, with even indexes
    /// using colour 1. Body cells stop after the plane type is set. Header cells also get a
    /// fixation and a transparent caption shape over the same rectangle, whose text item links to
    /// the lane's first relevant entity.
    /// </summary>
    private void CreateSimpleLane(ContextToken contextToken, IDiagramLayoutControlling diagram, LaneShape rowLane, RectangleF laneRect, int laneIndex, bool isHeader, Fixation fixation = Fixation.None)
    {
      var shape = diagram.Storage.CreateTransientShape();
      shape.Item = diagram.Storage.CreateTransientItem(ItemKind.GFX).EnsureOriginKey();
      shape.Size = laneRect.Size;
      var evenColor = isHeader ? _headerLaneColor1 : _bodyLaneColor1;
      var oddColor = isHeader ? _headerLaneColor2 : _bodyLaneColor2;
      shape.Position = new PointF(laneRect.X, laneRect.Y);
      shape.Pen = new PenInfo(null, null, _borderColor);
      // Auf Basis des ColumnsPool Index die Farbe ermitteln
      shape.Brush = new BrushInfo { Color = laneIndex % 2 == 0 ? evenColor : oddColor };
      shape.ZIndex = 0;
      shape.Diagram = diagram;
      SetPlaneType(shape, isHeader, rowLane.LaneInfo);
      if (!isHeader)
        return;
      SetFixation(shape, fixation);
      var relevantItem = rowLane.RelevantItems?.Count > 0 ? rowLane.RelevantItems.FirstOrDefault() : null;
      var textItem = CreateTextItem(contextToken, diagram.Storage, relevantItem);

      var newTextLaneRect = laneRect;

      var textShape = CreateShape(diagram, newTextLaneRect, textItem, rowLane.LaneInfo);
      SetFixation(textShape, fixation);
      SetPlaneType(textShape, isHeader, rowLane.LaneInfo);
    }

    private void Initialize(SettingsBase settings)
    {
      // Each colour falls back to a fixed default when its setting is missing, and a value that
      // fails to parse gives Transparent. Only ConnectionColor uses Black as the fallback when
      // parsing its default string.
      if (!settings.TryGetValue("EvenLaneHeaderColor", out var setting))
        _headerLaneColor1 = "#F0F0F0".ToColor(Color.Transparent);
      else
        _headerLaneColor1 = setting.Value.ToColor(Color.Transparent);

      if (!settings.TryGetValue("EvenLaneColor", out setting))
        _bodyLaneColor1 = "#F0F0F0".ToColor(Color.Transparent);
      else
        _bodyLaneColor1 = setting.Value.ToColor(Color.Transparent);

      if (!settings.TryGetValue("OddLaneColor", out setting))
        _bodyLaneColor2 = "#F8F8F8".ToColor(Color.Transparent);
      else
        _bodyLaneColor2 = setting.Value.ToColor(Color.Transparent);

      if (!settings.TryGetValue("OddLaneHeaderColor", out setting))
        _headerLaneColor2 = "#F8F8F8".ToColor(Color.Transparent);
      else
        _headerLaneColor2 = setting.Value.ToColor(Color.Transparent);

      if (!settings.TryGetValue("BorderColor", out setting))
        _borderColor = "#FFFFFF".ToColor(Color.Transparent);
      else
        _borderColor = setting.Value.ToColor(Color.Transparent);

      if (!settings.TryGetValue("ConnectionColor", out setting))
        _connectionColor = "#C0C0C0".ToColor(Color.Black);
      else
        _connectionColor = setting.Value.ToColor(Color.Transparent);

      // RenderLanes is enabled when the setting is missing or parses as true. A value that is
      // present but false or unparsable leaves the field false.
      if (!settings.TryGetValue("RenderLanes", out setting) || bool.TryParse(setting.Value, out var value) && value)
        _renderLanes = true;

      // The font is captured as FontInfo and disposed right away; Layout creates a fresh Font from
      // it for each measurement.
      using (var font = new Font("Arial", 10))
      {
        _headerFont = FontInfo.FromFont(font);
        _headerFont.Color = Color.Black;
      }

      #region layouting default config

      // Defaults of 75 and 50 apply when these settings are absent; they become the lane spacing
      // and the pool spacing.
      var shapeSpace = SettingHelper.GetValueInt(settings, "MinimalStructureShapeDistance", 75);
      var intraLaneSpace = SettingHelper.GetValueInt(settings, "AdditionalInterSwimlaneShapeDistance", 50);
      _flowCfgInfo = new FlowCustomLayoutRenderer.FlowCfgInfo
      {
        HorizontalCompressionLevels = FlowCustomLayoutRenderer.CompressionLevels.Cl1 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl2 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl3 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl4 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl5,
        VerticalCompressionLevels = FlowCustomLayoutRenderer.CompressionLevels.Cl1 |
                      FlowCustomLayoutRenderer.CompressionLevels.Cl2 |
                      FlowCustomLayoutRenderer.CompressionLevels.Cl3 |
                      FlowCustomLayoutRenderer.CompressionLevels.Cl4 |
                      FlowCustomLayoutRenderer.CompressionLevels.Cl5,
        LaneSpacing = shapeSpace,
        PoolSpacing = intraLaneSpace,
      };

      // Cl6 is added only when UseHighestCompressionLevel parses as true. Layout still strips Cl5
      // and Cl6 for diagrams with more than 150 structure shapes.
      if (!settings.TryGetValue("UseHighestCompressionLevel", out setting) || !bool.TryParse(setting.Value, out value) || !value)
      {
        return;
      }

      _flowCfgInfo.HorizontalCompressionLevels |= FlowCustomLayoutRenderer.CompressionLevels.Cl6;
      _flowCfgInfo.VerticalCompressionLevels |= FlowCustomLayoutRenderer.CompressionLevels.Cl6;
      #endregion
    }

    /// <summary>
    /// Stores the pool's X position and width and leaves Y and height at zero, for the grid step to
    /// fill from a crossing pool. Only the body pool updates bodyPos. Because bodyPos is a struct
    /// copy, callers must use the returned value.
    /// </summary>
    private PointF SetColLaneValues(SortedDictionary<string, LaneShape> laneShapes, PointF bodyPos, string colId, float posX,
                    float width)
    {
      laneShapes[colId].NewPosition = new PointF(posX, 0);
      laneShapes[colId].NewSize = new SizeF(width, 0);
      if (colId == BODY_LANE)
        bodyPos.X = posX;
      return bodyPos;
    }

    /// <summary>
    /// The Y-axis counterpart of SetColLaneValues: it stores position and height, and only the body
    /// pool updates bodyPos.Y.
    /// </summary>
    private PointF SetRowLaneValues(SortedDictionary<string, LaneShape> laneShapes, PointF bodyPos, string rowId, float posY,
                    float height)
    {
      laneShapes[rowId].NewPosition = new PointF(0, posY);
      laneShapes[rowId].NewSize = new SizeF(0, height);
      if (rowId == BODY_LANE)
        bodyPos.Y = posY;
      return bodyPos;
    }

    /// <summary>
    /// Holds the routed points for one connection. NewPosition is the first route point, or the
    /// default point when no points are given.
    /// </summary>
    private sealed class CxnShape : IZIndexed, IRenderedShape, IShapeProxy
    {
      public CxnShape(IShape shape, SizeF size, PointF[] points, IShape providedShape)
      {
        OriginalShape = shape;
        if (points is not null)
        {
          NewPoints = points;
          NewPosition = points.FirstOrDefault();
        }
        else
        {
          NewPoints = Array.Empty<PointF>();
        }

        NewSize = size;
        ProvidedShape = providedShape ?? shape;
      }

      public string HoverTitle => null;
      public PointF[] NewPoints { get; }
      public PointF NewPosition { get; }
      public SizeF NewSize { get; }
      public IShape OriginalShape { get; }
      public IShape ProvidedShape { get; }
      public int ZIndex => -10;
    }

    /// <summary>
    /// One pool of the grid, either a real lane or one of the fixed pools. Layout fills NewPosition
    /// and NewSize from the layouter's pool data, leaving one axis at zero.
    /// </summary>
    private sealed class LaneShape : IRenderedLane, IZIndexed
    {
      public LaneShape(string internalName, LaneOrientation orientation, int index, ILaneInfo laneInfo)
      {
        InternalName = internalName;
        Orientation = orientation;
        Index = index;
        LaneInfo = laneInfo;
      }

      public int Index { get; }
      public string InternalName { get; }
      public ILaneInfo LaneInfo { get; }
      public PointF NewPosition { get; set; }
      public SizeF NewSize { get; set; }
      public LaneOrientation Orientation { get; }
      public ILane OriginalLane { get; set; }
      public List<IEntity> RelevantItems { get; set; }
      public int ZIndex => -100;

      /// <summary>
      /// Names are ordered by their AT_NAME value and joined with commas, and missing names show as
      /// a question mark. With isVerticalLayout true, a space follows each comma. Otherwise a line
      /// break follows, and every space is also replaced by a line break. Example: Ops and Team A
      /// become Ops, Team and A on three lines.
      /// </summary>
      public string GetDisplayName(CultureInfo culture, bool isVerticalLayout)
      {
        var resultBuilder = new StringBuilder();
        if (RelevantItems is not null)
        {
          foreach (var item in RelevantItems.OrderBy(i => (object)i.GetAttributeValue("AT_NAME", culture)))
          {
            if (resultBuilder.Length > 0)
            {
              resultBuilder.Append(",").Append(isVerticalLayout ? " " : "\r\n");
            }

            resultBuilder.Append(item.GetAttributeValue("AT_NAME", culture, true, true) ?? "?");
          }
        }

        return (!isVerticalLayout
          ? resultBuilder.ToString().Replace(" ", "\r\n")
          : resultBuilder.ToString());
      }
    }

    /// <summary>
    /// Per-node state for one structure shape: input for the layouter (pool ids, predecessors, node
    /// class), the COM node during layouting, and the computed position and size that are later
    /// copied onto ProvidedShape.
    /// </summary>
    private sealed class ObjectShape : IRenderedShape, IShapeProxy
    {
      public FlowCustomLayoutRenderer.BasicShapeType BasicShapeType { get; set; }
      public string ColumnId { get; set; }
      public IFlowNode FlowNode { get; set; }
      public int FlowNodeIndex { get; set; }
      public string HoverTitle { get; set; }
      public PointF[] NewPoints { get; set; }
      public PointF NewPosition { get; set; }
      public SizeF NewSize { get; set; }
      public IShape OriginalShape { get; set; }
      public IShapeType OriginalShapeType { get; set; }
      public string Predecessors { get; set; }
      public IShape ProvidedShape { get; internal set; }
      public string RowId { get; set; }

      /// <summary>
      /// Rule, XOR, OR and AND map to the connector class, Event to state, Function to task and VAC
      /// to value chain. Unknown and any other value map to the other class.
      /// </summary>
      public short GetNodeClass(P_und_Z_CL32Lib.ILayouter layouter)
      {
        try
        {
          switch (BasicShapeType)
          {
            case FlowCustomLayoutRenderer.BasicShapeType.Rule:
            case FlowCustomLayoutRenderer.BasicShapeType.XOR:
            case FlowCustomLayoutRenderer.BasicShapeType.OR:
            case FlowCustomLayoutRenderer.BasicShapeType.AND:
              return layouter.NcConnector;
            case FlowCustomLayoutRenderer.BasicShapeType.Event:
              return layouter.NcState;
            case FlowCustomLayoutRenderer.BasicShapeType.Function:
              return layouter.NcTask;
            case FlowCustomLayoutRenderer.BasicShapeType.VAC:
              return layouter.NcValueChain;
            default:
              return layouter.NcOther;
          }
        }
        finally
        {
          layouter = null;
        }
      }
    }
  }
}
