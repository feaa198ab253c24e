/*
 * Lays out a diagram's flow shapes in swimlanes using a COM flow layouter, then draws the result
 * onto a canvas. Render collects the flow shapes and sorts them. It groups each shape into a lane
 * keyed by the entities of the configured connection and object types found next to it or in its
 * child diagram. Optional lane detection then moves unassigned shapes into a neighbour's lane.
 * Shapes become flow nodes tagged with column and row IDs, header nodes reserve room for every
 * lane, and the layouter computes positions and edge routes that fill ObjectShape, CxnShape and
 * LaneShape proxies. Render only reads the settings that the constructors fix through Initialize.
 */
namespace Evvitor.Base.Rendering.CustomRenderer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Canvas;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;
    using P_und_Z_CL32Lib;

    /// <summary>
    /// A layout renderer that uses the customizable Flowrenderer to detect value chains.
    /// Rows are added so that diagrams are converted into swimlanes diagrams.
    /// </summary>
    public sealed class SwimLaneCreatingCustomLayoutRenderer : IDiagramRenderer
    {
        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether this diagram renderer requires structure analysis (IDiagramStructureAnalyzer) to be performed before rendering.
        /// </summary>
        public bool NeedsPrecalculatedLayout
        {
            get
            {
                // Render computes its own layout with the flow layouter, so no prior structure
                // analysis is requested.
                return false;
            }
        }

        #endregion

        #region Contructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">Comma seperated shape type and object type list, in order of priority. Example: value="FBF_CXN_PLANNING_PREDECESSOR_SUCCESSOR,FBF_ITM_TASK;..."</param>
        /// <param name="isVerticalLayout">Defines whether it is vertical or not.</param>
        public SwimLaneCreatingCustomLayoutRenderer(string laneDefiningCxnAndObjTypes, bool isVerticalLayout) : this(laneDefiningCxnAndObjTypes, isVerticalLayout, null, null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">Comma seperated shape type and object type list, in order of priority. Example: value="FBF_CXN_PLANNING_PREDECESSOR_SUCCESSOR,FBF_ITM_TASK;..."</param>
        /// <param name="isVerticalLayout">Defines whether it is vertical or not.</param>
        /// <param name="laneColor1">Color of the lanes.</param>
        /// <param name="laneColor2">Color of the lanes.</param>
        public SwimLaneCreatingCustomLayoutRenderer(string laneDefiningCxnAndObjTypes, bool isVerticalLayout, string laneColor1, string laneColor2) : this(laneDefiningCxnAndObjTypes, isVerticalLayout, laneColor1, laneColor2, null, null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">Comma seperated shape type and object type list, in order of priority. Example: value="FBF_CXN_PLANNING_PREDECESSOR_SUCCESSOR,FBF_ITM_TASK;..."</param>
        /// <param name="isVerticalLayout">Defines whether it is vertical or not.</param>
        /// <param name="laneColor1">Color of the lanes.</param>
        /// <param name="laneColor2">Color of the lanes.</param>
        /// <param name="borderColor">Color of the lane border.</param>
        /// <param name="connectionColor">Color of the connection lines.</param>
        public SwimLaneCreatingCustomLayoutRenderer(string laneDefiningCxnAndObjTypes, bool isVerticalLayout, string laneColor1, string laneColor2, string borderColor, string connectionColor) : this(laneDefiningCxnAndObjTypes, isVerticalLayout, laneColor1, laneColor2, borderColor, connectionColor, false, false)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">Comma seperated shape type and object type list, in order of priority. Example: value="FBF_CXN_PLANNING_PREDECESSOR_SUCCESSOR,FBF_ITM_TASK;..."</param>
        /// <param name="isVerticalLayout">Defines whether it is vertical or not.</param>
        /// <param name="laneColor1">Color of the swim lane body.</param>
        /// <param name="laneColor2">Color of the swim lane body.</param>
        /// <param name="borderColor">Color of the lane border.</param>
        /// <param name="connectionColor">Color of the connection lines.</param>
        /// <param name="dontRenderLanes">Deactivate rendering of Lanes (only layout changes shapes to be in lines or rows).</param>
        /// <param name="useLaneDetection">Whether lane detection algorithm should be enabled or not. Lane detection algorithm tries to hook shapes that do not have an lane explicitly assigned to the swimlane of its neighbours</param>
        public SwimLaneCreatingCustomLayoutRenderer(string laneDefiningCxnAndObjTypes, bool isVerticalLayout, string laneColor1, string laneColor2, string borderColor, string connectionColor, bool dontRenderLanes, bool useLaneDetection = false)
        {
            // Each entry is split on ';' and then on ','. The first two parts are the connection
            // type and the object type, and an optional third part caps how many new lane-defining
            // entities the entry may add per shape. Example: "A,B,2; C,D" yields (A,B,2) and
            // (C,D,int.MaxValue). An entry with fewer than two parts, such as "E", is dropped.
            List<Tuple<string, string, int>> parsedDefiningTypes = new List<Tuple<string, string, int>>();
            if (laneDefiningCxnAndObjTypes != null)
            {
                foreach (string type in laneDefiningCxnAndObjTypes.Split(new[] { ';' }))
                {
                    string[] cxnAndObjType = type.Split(new[] { ',' });
                    if (cxnAndObjType.Length >= 2)
                    {
                        // int.TryParse sets max to 0 when it fails, so it is reset to
                        // int.MaxValue. A third part such as "x" therefore means no cap, while "0"
                        // is kept and makes the entry add nothing.
                        int max = int.MaxValue;
                        if (cxnAndObjType.Length > 2 && !int.TryParse(cxnAndObjType[2].Trim(), out max))
                        {
                            max = int.MaxValue;
                        }

                        // Parts are trimmed, so spaces around the separators don't matter. Parts
                        // after the third are ignored.
                        parsedDefiningTypes.Add(new Tuple<string, string, int>(cxnAndObjType[0].Trim(), cxnAndObjType[1].Trim(), max));
                    }
                }
            }

            // Must be assigned before Initialize, which reads _dontRenderLanes to decide whether
            // to keep the lane-defining types.
            _dontRenderLanes = dontRenderLanes;
            _useLaneDetection = useLaneDetection;
            // Header and body lanes receive the same two colours. The fallback passed to ToColor
            // is Color.Transparent for lane and border colours and Color.Black for connections.
            // The vertical flag is stored non-null here, so it overrides the flag later passed to
            // Render.
            this.Initialize(
                laneColor1.ToColor(Color.Transparent),
                laneColor2.ToColor(Color.Transparent),
                laneColor1.ToColor(Color.Transparent),
                laneColor2.ToColor(Color.Transparent),
                borderColor.ToColor(Color.Transparent),
                connectionColor.ToColor(Color.Black),
                isVerticalLayout,
                parsedDefiningTypes);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class without lane defining types.
        /// </summary>
        public SwimLaneCreatingCustomLayoutRenderer() : this((IList<Tuple<string, string, int>>)null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">An ordered collection of shape type and object type tuples, which define the swimlane.</param>
        public SwimLaneCreatingCustomLayoutRenderer(IList<Tuple<string, string, int>> laneDefiningCxnAndObjTypes) : this(laneDefiningCxnAndObjTypes, false)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SwimLaneCreatingCustomLayoutRenderer"/> class. Takes shape types and object types as arguments,
        /// both of which are used to determine swimlane creation.
        /// </summary>
        /// <param name="laneDefiningCxnAndObjTypes">An ordered collection of shape type and object type tuples, which define the swimlane.</param>
        /// <param name="dontRenderLanes">Deactivate rendering of Lanes (only layout changes shapes to be in lines or rows for value-producing objects).</param>
        public SwimLaneCreatingCustomLayoutRenderer(IList<Tuple<string, string, int>> laneDefiningCxnAndObjTypes, bool dontRenderLanes)
        {
            // _useLaneDetection stays null on this path, so Render never runs lane detection for
            // renderers built here. Passing null as the vertical flag lets each Render call decide
            // the orientation. A null list becomes an empty one, so lanes are told apart only by
            // the note marker.
            _dontRenderLanes = dontRenderLanes;
            this.Initialize(
                Color.Transparent,
                Color.Transparent,
                Color.Transparent,
                Color.Transparent,
                Color.Black,
                Color.Black,
                null,
                new List<Tuple<string, string, int>>(laneDefiningCxnAndObjTypes ?? new Tuple<string, string, int>[0]));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Renders the specified diagram on the specified canvas, after adding rows..
        /// </summary>
        /// <param name="canvas">The canvas where the diagram should be rendered to.</param>
        /// <param name="diagram">The diagram to be rendered.</param>
        /// <param name="method">The method of the data storage.</param>
        /// <param name="font">The default font for the diagram.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="isVerticalLayout">Whether the diagram is layouted using the vertical rendering-mode.</param>
        /// <param name="layoutedDiagram">Optional output parameter. The original diagram is replaced by a proxy diagram that contained the layout that was calculated for it. The proxy diagram should not be persisted back to storage!</param>
        /// <returns>
        /// True if the shape could be rendered, otherwise false.
        /// </returns>
        public bool Render(ICanvas canvas, IDiagram diagram, IMethod method, FontInfo font, CultureInfo culture, bool isVerticalLayout, out IDiagramLayoutControlling layoutedDiagram, RenderingOptions renderingOptions)
        {
            // Labels are rendered with the editor role only when the rendering options report
            // editing mode. Null options or a null flag give the viewer role, because ?? binds
            // tighter than the conditional.
            var role = (renderingOptions?.IsInEditingMode ?? false ? Role.Editor : Role.Viewer);

            #region Set return value

            // The output is the input diagram cast to IDiagramLayoutControlling, or null when the
            // diagram doesn't implement it. No separate proxy diagram is built here.
            layoutedDiagram = diagram as IDiagramLayoutControlling;

            #endregion

            #region Render lane layout

            #region Check params

            if (canvas == null)
            {
                throw new ArgumentNullException("canvas");
            }

            if (diagram == null)
            {
                throw new ArgumentNullException("diagram");
            }

            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            bool useLaneDetection = false;

            // A vertical flag fixed at construction overrides the caller's argument. Lane
            // detection stays off unless the string-based constructor enabled it.
            if (_isVerticalLayout.HasValue)
            {
                isVerticalLayout = _isVerticalLayout.Value;
            }

            if (_useLaneDetection.HasValue)
            {
                useLaneDetection = _useLaneDetection.Value;
            }

            #endregion

            #region Initialization

            // Keyed by primary key, so a shape listed twice yields one entry. It is the lookup
            // from shape to layout proxy for the rest of Render.
            SortedDictionary<IPrimaryKey, ObjectShape> structureObjectShapes = new SortedDictionary<IPrimaryKey, ObjectShape>();
            List<IShape> orderedStructureShapes = new List<IShape>();
            List<CxnShape> cxnShapes = new List<CxnShape>();

            foreach (IShape shape in diagram.GetShapes())
            {
                bool hasOrigin;
                FlowCustomLayoutRenderer.BasicShapeType basicShapeType;

                // Only shapes whose basic type lies between Event and SE in the enum order become
                // layout nodes. Every other shape, including connection shapes, is left out of the
                // node set.
                if ((basicShapeType = FlowCustomLayoutRenderer.GetBasicShapeType(shape, out hasOrigin)) >= FlowCustomLayoutRenderer.BasicShapeType.Event
                    && basicShapeType <= FlowCustomLayoutRenderer.BasicShapeType.SE)
                {
                    structureObjectShapes[shape.PrimaryKey] = new ObjectShape
                    {
                        OriginalShape = shape,
                        BasicShapeType = basicShapeType,
                        OriginalShapeType = FlowCustomLayoutRenderer.DetermineShapeType(shape, method),
                    };

                    orderedStructureShapes.Add(shape);
                }
            }

            // With no flow shapes nothing is laid out or drawn, not even lanes, and the call still
            // reports success.
            if (orderedStructureShapes.Count == 0)
            {
                // No ObjectShapes, so no SwimLanes are present
                return true;
            }

            // The sorter uses stored geometry only when the method reports a persistent layout for
            // the diagram. It orders the flow shapes and every neighbour list scanned for
            // lane-defining entities, so lane assignment follows one consistent order.
            DiagramShapesSorter sorter = new DiagramShapesSorter(
                diagram: diagram,
                isVerticalLayout: isVerticalLayout,
                useGeometricalInformation: MethodHelper.HasPersistentLayout(method, diagram),
                secondarySorting: null
            );

            // The list is rebuilt from the dictionary to drop duplicates. Its order after sorting
            // fixes each shape's index, which becomes both its flow node index and the number used
            // in predecessor lists.
            orderedStructureShapes = structureObjectShapes.Values.Select(o => o.OriginalShape).ToList();
            orderedStructureShapes.Sort(sorter);

            // The proxies are kept in the same sorted order, so lanes are numbered in the order
            // their first shape appears.
            List<ObjectShape> orderedObjectShapes = new List<ObjectShape>();

            foreach (IShape shape in orderedStructureShapes)
            {
                orderedObjectShapes.Add(structureObjectShapes[shape.PrimaryKey]);
            }

            // HEAD and BODY always get the orientation opposite to the entity lanes added below.
            // Lane drawing later splits all lanes into two groups by this orientation and draws
            // one rectangle for each pair.
            SortedDictionary<string, LaneShape> laneShapes = new SortedDictionary<string, LaneShape>()
            {
                { HeadLane   , new LaneShape(HeadLane   , isVerticalLayout ? LaneOrientation.ColumnLike : LaneOrientation.RowLike) },
                { BodyLane   , new LaneShape(BodyLane   , isVerticalLayout ? LaneOrientation.ColumnLike : LaneOrientation.RowLike) },
            };

            // Null when there is no rendering context. Items and child diagrams are then used as
            // they are found on the shapes.
            var releaseBehaviour = renderingOptions?.ContextToken?.Context.Behaviours.ReleaseBehaviour;

            // Counts the lanes created so far; each new lane is named "Lane" followed by this
            // count.
            int i = 0;
            foreach (ObjectShape objectShape in orderedObjectShapes)
            {
                IShape shape = objectShape.OriginalShape;

                // Predecessors are the flow shapes two steps upstream, the sources of this shape's
                // source shapes, written as their indices in the sorted list. Example: a shape fed
                // through connections from the shapes at indices 0 and 3 gets "0,3", which the
                // layouter later reads as its pre-list.
                objectShape.Predecessors = string.Join<int>(
                    ",",
                    shape.GetSourceShapes().SelectMany(s => s.GetSourceShapes()).Where(s => structureObjectShapes.ContainsKey(s.PrimaryKey)).Select(s => orderedStructureShapes.IndexOf(s)));

                // Keyed by item key, so each entity counts once. The sorted keys later form the
                // lane key, so shapes with the same set of entities share a lane whatever order
                // the entities were found in.
                SortedDictionary<IPrimaryKey, IItem> laneDefiningEntities = new SortedDictionary<IPrimaryKey, IItem>();

                #region Find shapes that connect to neighbours and define swimlane

                // Shapes whose item is an item type may carry a child diagram. Connections of a
                // lane-defining type inside that diagram add their matching end objects as
                // lane-defining entities, with no per-tuple cap.
                if (shape.Item != null && MethodHelper.FindEntityType(method, shape.Item) is IItemType)
                {
                    // With a release behaviour, the version entity of the item is tried first.
                    // Otherwise, or when that entity is not a diagram, the shape's child diagram
                    // is used. If that is null or has no association diagram, the item's own
                    // association diagram is tried.
                    var associatedDiagram = ((releaseBehaviour?.GetVersionEntity(shape.Item, renderingOptions.ContextToken.Role, renderingOptions.ContextToken?.User) as IDiagram) ?? shape.GetChildDiagram((IItem)null, renderingOptions?.ContextToken)) as IDiagram;
                    if ((associatedDiagram) == null || !associatedDiagram.TryGetAssociationDiagram(out associatedDiagram))
                    {
                        shape.Item.TryGetAssociationDiagram(out associatedDiagram);
                    }

                    // If no diagram is found, only the direct neighbours handled below define the
                    // lane.
                    if (associatedDiagram != null || (shape.Item.TryGetAssociationDiagram(out associatedDiagram)))
                    {
                        #region handle child diagram, if present

                        // Only connection items are examined. Each one is matched by type against
                        // every configured tuple.
                        IEnumerable<IShape> cxnsInChildDiagram = associatedDiagram.GetShapes().Where(s => s.Item != null && s.Item.Kind == ItemKind.CXN);

                        foreach (var cxnInChildDiagram in cxnsInChildDiagram)
                        {
                            foreach (var laneDefiningType in _laneDefiningCxnAndObjTypes)
                            {
                                if (cxnInChildDiagram.Item != null && cxnInChildDiagram.Item.Type.Equals(laneDefiningType.Item1))
                                {
                                    // Both ends of a matching connection are candidates. Union
                                    // removes duplicates, and the candidates are sorted so that
                                    // entities are recorded in sorter order.
                                    List<IShape> relatedShapes = cxnInChildDiagram.GetSourceShapes().Union(cxnInChildDiagram.GetTargetShapes()).ToList();
                                    relatedShapes.Sort(sorter);

                                    foreach (IShape relatedShape in relatedShapes)
                                    {
                                        if (relatedShape.Item.Type.Equals(laneDefiningType.Item2))
                                        {
                                            if (!laneDefiningEntities.ContainsKey(relatedShape.ItemKey))
                                            {
                                                laneDefiningEntities[relatedShape.ItemKey] = relatedShape.Item;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        #endregion
                    }
                }

                // Direct neighbours are checked per tuple in priority order: incoming connections
                // of the tuple's connection type and their sources first, then outgoing
                // connections and their targets. The counter restarts for every tuple and counts
                // only entities not already present, so an entity found earlier through the child
                // diagram or another tuple does not use up the cap.
                foreach (Tuple<string, string, int> laneDefiningType in this._laneDefiningCxnAndObjTypes)
                {
                    int numberOfLaneDefinedUsed = 0;

                    // With Item3 at 0 or below the tuple adds nothing. Otherwise this test always
                    // passes, since the counter starts at 0.
                    if (laneDefiningType.Item3 > numberOfLaneDefinedUsed)
                    {
                        List<IShape> sourceCxns = shape.GetSourceShapes().ToList();
                        sourceCxns.Sort(sorter);

                        foreach (IShape sourceCxn in sourceCxns)
                        {
                            if (sourceCxn.Item != null && sourceCxn.Item.Type == laneDefiningType.Item1)
                            {
                                List<IShape> sourceCxsSources = sourceCxn.GetSourceShapes().ToList();
                                sourceCxsSources.Sort(sorter);

                                foreach (IShape sourceCxSourceShape in sourceCxsSources)
                                {
                                    if (sourceCxSourceShape.Item != null && sourceCxSourceShape.Item.Type == laneDefiningType.Item2)
                                    {
                                        if (!laneDefiningEntities.ContainsKey(sourceCxSourceShape.ItemKey))
                                        {
                                            laneDefiningEntities[sourceCxSourceShape.ItemKey] = sourceCxSourceShape.Item;
                                            numberOfLaneDefinedUsed++;
                                        }

                                        // Stops scanning this connection's sources once the cap is
                                        // reached. The matching check after the inner loop then
                                        // stops scanning further connections.
                                        if (numberOfLaneDefinedUsed >= laneDefiningType.Item3)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (numberOfLaneDefinedUsed >= laneDefiningType.Item3)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // The outgoing side runs only when the incoming side left the cap unreached.
                    // Example: with Item3 = 1 and an incoming connection from entity X, X is added
                    // and this block is skipped. Without such an entity, the first matching target
                    // is taken.
                    if (laneDefiningType.Item3 > numberOfLaneDefinedUsed)
                    {
                        List<IShape> targetCxns = shape.GetTargetShapes().ToList();
                        targetCxns.Sort(sorter);

                        foreach (IShape targetCxn in targetCxns)
                        {
                            if (targetCxn.Item != null && targetCxn.Item.Type == laneDefiningType.Item1)
                            {
                                List<IShape> targetCxsSources = targetCxn.GetTargetShapes().ToList();
                                targetCxsSources.Sort(sorter);

                                foreach (IShape targetCxTargetShape in targetCxsSources)
                                {
                                    if (targetCxTargetShape.Item != null && targetCxTargetShape.Item.Type == laneDefiningType.Item2)
                                    {
                                        if (!laneDefiningEntities.ContainsKey(targetCxTargetShape.ItemKey))
                                        {
                                            laneDefiningEntities[targetCxTargetShape.ItemKey] = targetCxTargetShape.Item;
                                            numberOfLaneDefinedUsed++;
                                        }

                                        if (numberOfLaneDefinedUsed >= laneDefiningType.Item3)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (numberOfLaneDefinedUsed >= laneDefiningType.Item3)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                #endregion
                {
                    #region Add or set swimlane used for shapes

                    // The lane key is the item keys of the lane-defining entities, one per line in
                    // sorted key order, then trimmed. A shape with no entities gets the empty key,
                    // which is the lane that lane detection works on.
                    var laneDefiningShapeKeyList = new StringBuilder();

                    foreach (var pk in laneDefiningEntities.Keys)
                    {
                        laneDefiningShapeKeyList.AppendLine(pk.ToKeyString());
                    }

                    // Note shapes get an extra marker line. A note with no entities therefore
                    // lands in its own lane instead of the empty-key lane, and a note with
                    // entities is kept apart from other shapes that have the same entities.
                    if ("STX_DIAGRAM_NOTE".Equals(shape?.Type))
                    {
                        laneDefiningShapeKeyList.AppendLine("##NoteLane##");
                    }

                    // Trimming removes the trailing line break, so a single entity gives exactly
                    // its key string.
                    string currentLaneSortKey = laneDefiningShapeKeyList.ToString().Trim('\r', '\n', ' ');

                    // Each new key creates one lane whose header lists its entities, each mapped
                    // to its last version when a release behaviour exists. The lane uses the
                    // orientation opposite to HEAD and BODY.
                    if (!laneShapes.ContainsKey(currentLaneSortKey))
                    {
                        laneShapes.Add(
                            currentLaneSortKey,
                            new LaneShape("Lane" + i.ToString(), isVerticalLayout ? LaneOrientation.RowLike : LaneOrientation.ColumnLike)
                            {
                                RelevantItems = new List<IItem>(laneDefiningEntities.Values.Select(item => (releaseBehaviour?.GetLastVersionEntity(item, renderingOptions.ContextToken, LastVersionStrategy.DetectFromRole) as IItem) ?? item))
                            });
                        i++;
                    }

                    // Has to be set here because the structure of our swim lanes
                    // switches between horizontal and vertical layout.
                    objectShape.ColumnId = isVerticalLayout ? laneShapes[currentLaneSortKey].InternalName : BodyLane;
                    // In vertical layout the lane is the column and every shape sits in the BODY
                    // row; in horizontal layout the lane is the row and the column is BODY. Node
                    // creation swaps the two for horizontal layout, so the layouter always sees
                    // lanes as column pools.
                    objectShape.RowId = isVerticalLayout ? BodyLane : laneShapes[currentLaneSortKey].InternalName;
                    #endregion
                }
            }

            #region Handle infos for shapes without clear lane assignment
            // Runs only when lane detection is enabled and some shape got the empty key. Each
            // unassigned shape takes the lane of a neighbour found two steps away: a sole
            // predecessor first, then a sole successor, which overrides the predecessor only if
            // that predecessor sits in Lane0. Failing both, it takes the first predecessor or, if
            // there is none, the first successor.
            if (useLaneDetection && laneShapes.ContainsKey(string.Empty))
            {
                // Determine missing lane information
                // Hypothesis: If the shape has only one relevant predecessor, it belongs to the same
                // lane as the predecessor. So we try to find one, if none, we check if we find a suitbale one of the succesors.
                // If we have found a suitable predecessor or successor, we set the same lane column or row for the shape.
                // Also, the lane itself is suitable for rendering if at least one shape is in this lane. So we test that.

                List<Action> laneUpdates = new List<Action>();

                // Changes are queued and applied after the loop. Every decision therefore reads
                // the lanes as they stood before detection, and a shape moved earlier in the loop
                // is still seen in its old lane by later neighbours.
                foreach (ObjectShape objectShape in structureObjectShapes.Values)
                {
                    var lanesMatching = true;
                    bool relevantShapeFound = false;

                    // Compares the empty-key lane's name with the field that holds the lane in the
                    // current orientation: the column in vertical layout, the row otherwise.
                    if (laneShapes[string.Empty].InternalName == (isVerticalLayout ? objectShape.ColumnId : objectShape.RowId))
                    {
                        var shape = objectShape.OriginalShape;

                        if (shape != null)
                        {
                            // Exactly one upstream flow shape counts as a clear predecessor. Zero
                            // or several leave the decision to the later steps.
                            if (shape.GetSourceShapes().SelectMany(s => s.GetSourceShapes()).Count(s => structureObjectShapes.ContainsKey(s.PrimaryKey)) == 1)
                            {
                                IShape relevantShape = shape.GetSourceShapes().SelectMany(s => s.GetSourceShapes()).First(s => structureObjectShapes.ContainsKey(s.PrimaryKey));

                                string columnId = structureObjectShapes[relevantShape.PrimaryKey].ColumnId;
                                string rowId = structureObjectShapes[relevantShape.PrimaryKey].RowId;

                                laneUpdates.Add(
                                    () =>
                                    {
                                        objectShape.ColumnId = columnId;
                                        objectShape.RowId = rowId;
                                    });

                                // lanesMatching decides whether the successor step may still run,
                                // and it stays true only for a predecessor in Lane0. Example: a
                                // predecessor in Lane2 and a sole successor in Lane3 give Lane2. A
                                // predecessor in Lane0 and a successor in Lane3 queue both
                                // updates, and the later one, Lane3, wins.
                                lanesMatching = (rowId == "Lane0" || columnId == "Lane0"); // if we hook into swimlane of Pools, then dont match

                                relevantShapeFound = true;
                            }
                        }

                        // A shape without a sole predecessor also reaches here with lanesMatching
                        // true, so a sole successor then decides alone.
                        if ((shape != null && shape.GetTargetShapes().SelectMany(s => s.GetTargetShapes()).Count(s => structureObjectShapes.ContainsKey(s.PrimaryKey)) == 1)
                            && lanesMatching)
                        {
                            IShape relevantShape = shape.GetTargetShapes().SelectMany(s => s.GetTargetShapes()).First(s => structureObjectShapes.ContainsKey(s.PrimaryKey));

                            string columnId = structureObjectShapes[relevantShape.PrimaryKey].ColumnId;
                            string rowId = structureObjectShapes[relevantShape.PrimaryKey].RowId;

                            laneUpdates.Add(
                                () =>
                                {
                                    objectShape.ColumnId = columnId;
                                    objectShape.RowId = rowId;
                                });

                            relevantShapeFound = true;
                        }
                        else if (!relevantShapeFound)
                        {
                            // Fallback for shapes with neither a sole predecessor nor a sole
                            // successor: the first upstream flow shape, or else the first
                            // downstream one. A shape with no flow neighbours stays in the
                            // empty-key lane.
                            if (shape?.GetSourceShapes().SelectMany(s => s.GetSourceShapes()).FirstOrDefault(s => structureObjectShapes.ContainsKey(s.PrimaryKey)) is IShape relevantShape)
                            {
                                string columnId = structureObjectShapes[relevantShape.PrimaryKey].ColumnId;
                                string rowId = structureObjectShapes[relevantShape.PrimaryKey].RowId;

                                laneUpdates.Add(
                                    () =>
                                    {
                                        objectShape.ColumnId = columnId;
                                        objectShape.RowId = rowId;
                                    });
                            }
                            else if (shape?.GetTargetShapes().SelectMany(s => s.GetTargetShapes()).FirstOrDefault(s => structureObjectShapes.ContainsKey(s.PrimaryKey)) is IShape relevantShape2)
                            {
                                string columnId = structureObjectShapes[relevantShape2.PrimaryKey].ColumnId;
                                string rowId = structureObjectShapes[relevantShape2.PrimaryKey].RowId;

                                laneUpdates.Add(
                                    () =>
                                    {
                                        objectShape.ColumnId = columnId;
                                        objectShape.RowId = rowId;
                                    });
                            }
                        }
                    }
                }

                // Updates run in queue order, so a later entry for the same shape overwrites an
                // earlier one.
                laneUpdates.ForEach(a => a.Invoke());

                // The empty-key lane is removed only if no shape is left in it. Otherwise it stays
                // and gets a header like any other lane.
                if (!structureObjectShapes.Values.Any(s => laneShapes[string.Empty].InternalName == (isVerticalLayout ? s.ColumnId : s.RowId)))
                {   // Remove the 'empty' lane
                    laneShapes.Remove(string.Empty);
                }
            }
            #endregion

            // Re-keys the lanes by internal name, such as "Lane0" or "__HEAD__". The layouter
            // reports pools by the column and row IDs given to the nodes, and SetColLaneValues and
            // SetRowLaneValues look lanes up by those IDs.
            SortedDictionary<string, LaneShape> tmp = laneShapes;
            laneShapes = new SortedDictionary<string, LaneShape>();

            foreach (LaneShape swimLane in tmp.Values)
            {
                laneShapes[swimLane.InternalName] = swimLane;
            }

            #endregion

            #region Layouting
            // A missing layouter is reported as a licensing failure. The layouter is a COM object
            // and is released in the outer finally block after the node references are cleared.
            ILayouter layouter = FlowCustomLayoutRenderer.CreateLayouter();
            if (layouter == null)
            {
                throw new LicenseException(typeof(ILayouter));
            }

            try
            {
                IFlow flow = (IFlow)layouter.Flow();

                try
                {
                    // Must advance in step with orderedStructureShapes, because predecessor lists
                    // and flow edges refer to nodes by this index. Lane header nodes are added
                    // only after all object nodes, so they don't shift it.
                    int flowNodeIndex = 0;

                    #region Add nodes

                    foreach (IShape shape in orderedStructureShapes)
                    {
                        var objectShape = structureObjectShapes[shape.PrimaryKey];

                        object flowNode = null;
                        // Coordinates of -1 leave placement to the layouter. The column and row
                        // IDs become the pools the node is placed in.
                        if (isVerticalLayout)
                        {
                            flowNode = flow.AddFlowNodePooled(x: -1, y: -1,
                                width: (short)shape.Size.Width,
                                height: (short)shape.Size.Height,
                                nodeClass: objectShape.GetNodeClass(layouter),
                                preList: objectShape.Predecessors,
                                postList: string.Empty,
                                columnIDs: objectShape.ColumnId,
                                rowIDs: objectShape.RowId);
                        }
                        else
                        {
                            // The layouter always runs vertically, so horizontal layout is done as
                            // a transpose: width and height and the column and row IDs are swapped
                            // here, and x and y are swapped back when positions are read.
                            flowNode = flow.AddFlowNodePooled(x: -1, y: -1,
                                width: (short)shape.Size.Height,//need to swap 
                                height: (short)shape.Size.Width,//width and height
                                nodeClass: objectShape.GetNodeClass(layouter),
                                preList: objectShape.Predecessors,
                                postList: string.Empty,
                                columnIDs: objectShape.RowId,//need to swap
                                rowIDs: objectShape.ColumnId);//columnID and rowID
                        }
                        // NodeName only aids debugging. FlowNodeIndex is what flow edges are
                        // matched against later.
                        objectShape.FlowNode = (IFlowNode)flowNode;
                        objectShape.FlowNode.NodeName = shape.GetDebuggingName(true);
                        objectShape.FlowNodeIndex = flowNodeIndex++;
                        flowNode = null;
                    }

                    #endregion

                    #region Lane Management
                    /*
                     * To be able to create the swim lanes also when there are no shapes within
                     * a lane the following code had been integrated.
                     * 
                     * The idea is to add "lane" nodes that are only used to
                     * generate the columns/ rows that will be needed later
                     * when rendering the swim lanes.
                     * 
                     * To not mess up the diagram 'naturalness' these
                     * "lanes" are added in a second step ordered by the
                     * sort number which is only a purely visual criteria.
                     */

                    // Add the "lanes" mentioned above
                    foreach (LaneShape swimlane in laneShapes.Values)
                    {
                        // HEAD and BODY form the cross axis rather than entity lanes, so they get
                        // no header node.
                        if (swimlane.InternalName == SwimLaneCreatingCustomLayoutRenderer.HeadLane || swimlane.InternalName == SwimLaneCreatingCustomLayoutRenderer.BodyLane)
                        {
                            continue;
                        }

                        // The header text is measured on a throwaway 1x1 bitmap, since only a
                        // Graphics object is needed. Measuring uses the generic typographic format
                        // and no width limit.
                        SizeF headSize = SizeF.Empty;

                        using (Bitmap bitmap = new Bitmap(1, 1))
                        {
                            using (Graphics graph = System.Drawing.Graphics.FromImage(bitmap))
                            {
                                using (Font font2 = this._headerFont.ToFont())
                                {
                                    headSize = graph.MeasureString(
                                        swimlane.GetDisplayName(culture, isVerticalLayout),
                                        font2,
                                        int.MaxValue,
                                        StringFormat.GenericTypographic);
                                }
                            }
                        }

                        // Need to approximate the pixel size in mm
                        // This conversion will not be exact in all cases.

                        string columnId = (isVerticalLayout ? swimlane.InternalName : SwimLaneCreatingCustomLayoutRenderer.HeadLane);
                        // The header node sits where its lane crosses the HEAD pool. One such node
                        // per lane makes every lane exist even when no shape is in it, sized for
                        // its header text.
                        string rowId = (isVerticalLayout ? SwimLaneCreatingCustomLayoutRenderer.HeadLane : swimlane.InternalName);

                        // The measured size is scaled by 254/72 before the cast to short, so a
                        // header 72 wide becomes 254 and one 36 wide becomes 127.
                        if (isVerticalLayout)
                        {
                            flow.AddFlowNodePooled(x: -1, y: -1,
                                width: (short)(headSize.Width / 72.0f * 254.0f),
                                height: (short)(headSize.Height / 72.0f * 254.0f),
                                nodeClass: layouter.NcOther,
                                preList: string.Empty,
                                postList: string.Empty,
                                columnIDs: columnId,
                                rowIDs: rowId);
                        }
                        else
                        { 
                            flow.AddFlowNodePooled(x: -1, y: -1,
                                width: (short)(headSize.Height / 72.0f * 254.0f),
                                height: (short)(headSize.Width / 72.0f * 254.0f),
                                nodeClass: layouter.NcOther,
                                preList: string.Empty,
                                postList: string.Empty,
                                columnIDs: rowId,
                                rowIDs: columnId);
                        }
                    }

                    //Sort swimlanes according to sort order
                    IFlowPoolList rowPoolList = (IFlowPoolList)flow.FlowRowPoolList();

                    try
                    {
                        // Orders the row pools with HEAD before BODY. VBA_FALSE is passed as the
                        // second argument.
                        rowPoolList.SetOrder(
                            $"{HeadLane};{BodyLane}",
                            VBA_FALSE);
                    }
                    finally
                    {
                        rowPoolList = null;
                    }

                    #endregion
                    #region Set layouter configurations

                    // Holds the settings for this layout run. The compression flags from
                    // _flowCfgInfo are translated into the layouter's own level values below.
                    IFlowCfg flowConfiguration = (IFlowCfg)layouter.FlowCfg();

                    try
                    {
                        var horizontalCompressionlevels = _flowCfgInfo.HorizontalCompressionLevels;
                        var verticalCompressionlevels = _flowCfgInfo.VerticalCompressionLevels;
                        short compressionLevelsH = 0;
                        short compressionLevelsV = 0;

                        // Each Cl flag set in the configuration adds the layouter's matching level
                        // value, and the sum is stored in the configuration. With the defaults
                        // from Initialize, Cl1 to Cl5 are summed on each axis, and Cl6 is added
                        // only when the highest level was requested.
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl1) == FlowCustomLayoutRenderer.CompressionLevels.Cl1) { compressionLevelsH += (byte)layouter.Cl1; }
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl2) == FlowCustomLayoutRenderer.CompressionLevels.Cl2) { compressionLevelsH += (byte)layouter.Cl2; }
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl3) == FlowCustomLayoutRenderer.CompressionLevels.Cl3) { compressionLevelsH += (byte)layouter.Cl3; }
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl4) == FlowCustomLayoutRenderer.CompressionLevels.Cl4) { compressionLevelsH += (byte)layouter.Cl4; }
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl5) == FlowCustomLayoutRenderer.CompressionLevels.Cl5) { compressionLevelsH += (byte)layouter.Cl5; }
                        if ((horizontalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl6) == FlowCustomLayoutRenderer.CompressionLevels.Cl6) { compressionLevelsH += (byte)layouter.Cl6; }

                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl1) == FlowCustomLayoutRenderer.CompressionLevels.Cl1) { compressionLevelsV += (byte)layouter.Cl1; }
                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl2) == FlowCustomLayoutRenderer.CompressionLevels.Cl2) { compressionLevelsV += (byte)layouter.Cl2; }
                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl3) == FlowCustomLayoutRenderer.CompressionLevels.Cl3) { compressionLevelsV += (byte)layouter.Cl3; }
                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl4) == FlowCustomLayoutRenderer.CompressionLevels.Cl4) { compressionLevelsV += (byte)layouter.Cl4; }
                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl5) == FlowCustomLayoutRenderer.CompressionLevels.Cl5) { compressionLevelsV += (byte)layouter.Cl5; }
                        if ((verticalCompressionlevels & FlowCustomLayoutRenderer.CompressionLevels.Cl6) == FlowCustomLayoutRenderer.CompressionLevels.Cl6) { compressionLevelsV += (byte)layouter.Cl6; }

                        flowConfiguration.HorizontalCompressionLevels = compressionLevelsH;
                        flowConfiguration.VerticalCompressionLevels = compressionLevelsV;
                        flowConfiguration.LaneSpacing = _flowCfgInfo.LaneSpacing;
                        flowConfiguration.PoolSpacing = _flowCfgInfo.PoolSpacing;
                        // The layouter always lays out vertically; horizontal results come from
                        // swapping coordinates. EdgeSeparationSpace is fixed at 8.
                        flowConfiguration.UseVerticalLayout = VBA_TRUE;
                        flowConfiguration.EdgeSeparationSpace = 8;

                        #endregion
                        #region DoLayout: Run the layout algorithm

                        // Successor links are built from the predecessor lists given to the nodes,
                        // before any layout step.
                        flow.EvolveNodeSuccsFromPredecs();

                        // Version - 0.005 > 3.95 holds for versions above 3.955, so 3.96 sorts
                        // successors and 3.95 does not. Features of newer layouter versions are
                        // switched on by version here and below.
                        if (layouter.Version - 0.005f > 3.95f)
                        {
                            flow.SortFlowNodeSuccessors(
                                flowCfg: flowConfiguration,
                                lAscendingLaneconform: layouter.SortAscendingLaneconform);
                        }

                        // From version 4.1 the sub-path depth is set through the newer property;
                        // older versions use the Ex setter.
                        if (layouter.Version >= 4.1f)
                        {
                            flowConfiguration.PathSplitCoordinateIncrement = flow.CalculateSubPathDepthEx();
                        }
                        else
                        {
                            flowConfiguration.PathSplitCoordinateIncrementEx(flow.CalculateSubPathDepth());
                        }

                        if (layouter.Version >= 4.2f)
                        {
                            flowConfiguration.ReturnEdgeDetection = layouter.ReturnEdgeDetectionReverseMainDirectionSideEntrance;
                        }

                        // The steps run in this order: basic layout, then automatic edges for all
                        // entry orientations (mask -1), then compression, then real-world
                        // coordinates.
                        flow.CalculateBasicLayout(flowCfg: flowConfiguration);

                        flow.AddAutomaticFlowEdges(
                            flowCfg: flowConfiguration,
                            lEntryOrientationMask: -1);

                        // Bit 32 of each level is split off. The first compression pass runs
                        // without it, and a further pass at exactly 32 follows for each axis that
                        // had it. Example: a level of 47 has bit 32 set and runs first at 15.
                        short hLevel = flowConfiguration.HorizontalCompressionLevels;
                        short vLevel = flowConfiguration.VerticalCompressionLevels;

                        bool hHigh = (hLevel & 32) == 32;
                        bool vHigh = (vLevel & 32) == 32;

                        int hLevNormal = hHigh ? hLevel - 32 : hLevel;
                        int vLevNormal = vHigh ? vLevel - 32 : vLevel;

                        flowConfiguration.HorizontalCompressionLevels = (short)hLevNormal;
                        flowConfiguration.VerticalCompressionLevels = (short)vLevNormal;

                        flow.CompressHeight(flowCfg: flowConfiguration);
                        flow.CompressWidth(flowCfg: flowConfiguration);

                        // Pass order depends on which axes had bit 32. With only the vertical bit,
                        // height is compressed at 32 before width; with only the horizontal bit,
                        // width goes first. With both, the vertical pass runs and then a width
                        // pass with the horizontal level at 32.
                        if (vHigh && hHigh)
                        {
                            flowConfiguration.VerticalCompressionLevels = (short)32;
                            flow.CompressHeight(flowCfg: flowConfiguration);
                            flow.CompressWidth(flowCfg: flowConfiguration);

                            flowConfiguration.HorizontalCompressionLevels = (short)32;
                            flow.CompressWidth(flowCfg: flowConfiguration);
                        }
                        else if (vHigh)
                        {
                            flowConfiguration.VerticalCompressionLevels = (short)32;
                            flow.CompressHeight(flowCfg: flowConfiguration);
                            flow.CompressWidth(flowCfg: flowConfiguration);
                        }
                        else if (hHigh)
                        {
                            flowConfiguration.HorizontalCompressionLevels = (short)32;
                            flow.CompressWidth(flowCfg: flowConfiguration);
                            flow.CompressHeight(flowCfg: flowConfiguration);
                        }
                        else
                        {
                            flow.CompressWidth(flowCfg: flowConfiguration);
                            flow.CompressHeight(flowCfg: flowConfiguration);
                        }

                        // Restores the original levels before the conversion to real-world
                        // coordinates.
                        flowConfiguration.HorizontalCompressionLevels = hLevel;
                        flowConfiguration.VerticalCompressionLevels = vLevel;

                        flow.CalculateRealWorldCoordinates(
                            flowCfg: flowConfiguration);

                        #region Offsets

                        // Collects where the BODY pool starts: its Y in vertical layout, where
                        // BODY is a row pool, and its X in horizontal layout, where the transpose
                        // turns it into a column.
                        PointF bodyPos = new PointF(0, 0);

                        // Adjusting Positions of Nodes of Swimlanes
                        for (short j = 0; j < flow.CountFlowColumnPools(); j++)
                        {
                            // Flow column pools are the entity lanes. In vertical layout they set
                            // each lane's X and width; in horizontal layout the same values become
                            // Y and height because of the transpose.
                            if (isVerticalLayout)
                            {
                                bodyPos = this.SetColLaneValues(laneShapes, bodyPos, flow.FlowColumnPool(j), flow.get_ColumnPoolRealWorldPosition(j), flow.get_ColumnPoolRealWorldWidth(j));
                            }
                            else
                            {
                                bodyPos = this.SetRowLaneValues(laneShapes, bodyPos, flow.FlowColumnPool(j), flow.get_ColumnPoolRealWorldPosition(j), flow.get_ColumnPoolRealWorldWidth(j));
                            }
                        }

                        // Flow row pools are HEAD and BODY; they set Y and height in vertical
                        // layout and X and width in horizontal layout. Each lane gets one
                        // coordinate here, and the other stays 0 until lane drawing combines a row
                        // with a column.
                        for (short j = 0; j < flow.CountFlowRowPools(); j++)
                        {
                            if (isVerticalLayout)
                            {
                                bodyPos = this.SetRowLaneValues(laneShapes, bodyPos, flow.FlowRowPool(j), flow.get_RowPoolRealWorldPosition(j), flow.get_RowPoolRealWorldHeight(j));
                            }
                            else
                            {
                                bodyPos = this.SetColLaneValues(laneShapes, bodyPos, flow.FlowRowPool(j), flow.get_RowPoolRealWorldPosition(j), flow.get_RowPoolRealWorldHeight(j));
                            }
                        }

                        // Shapes are shifted by the BODY position only when no lane-defining types
                        // exist, which includes every renderer built with dontRenderLanes. With
                        // lane types the computed coordinates are used unshifted.
                        PointF layoutOffset = new PointF(0, 0);

                        if (!this._laneDefiningCxnAndObjTypes.IsNotEmpty())
                        {
                            layoutOffset = bodyPos;
                        }

                        #endregion

                        #region Adjust node positions

                        // New positions come from the layouter's real-world coordinates, swapped
                        // for horizontal layout and shifted by the offset. The original size is
                        // kept, since the nodes were created with it.
                        foreach (ObjectShape objectShape in structureObjectShapes.Values)
                        {
                            if (isVerticalLayout)
                            {
                                objectShape.NewPosition = new PointF(
                                    objectShape.FlowNode.RealWorldX(flow) - layoutOffset.X,
                                    objectShape.FlowNode.RealWorldY(flow) - layoutOffset.Y);
                            }
                            else
                            {
                                objectShape.NewPosition = new PointF(
                                    objectShape.FlowNode.RealWorldY(flow) - layoutOffset.X,
                                    objectShape.FlowNode.RealWorldX(flow) - layoutOffset.Y);
                            }

                            objectShape.NewSize = objectShape.OriginalShape.Size;
                        }

                        #endregion

                        #region Adjust Edge positions

                        // Each flow edge is mapped back to a diagram connection. Its endpoints are
                        // found through FlowNodeIndex, and the connection is the first diagram
                        // shape whose sources include the source shape's origin key and whose
                        // targets include the target's.
                        IFlowEdgeList edges = (IFlowEdgeList)flow.FlowEdgeList();

                        try
                        {
                            for (short e = 0; e < edges.Count(); e++)
                            {
                                object edge = edges.FlowEdge(e);
                                IFlowEdge flowEdge = (IFlowEdge)edge;
                                IShape sourceShape = structureObjectShapes.Values.Where(s => s.FlowNodeIndex == flowEdge.Source).Select(s => s.OriginalShape).FirstOrDefault();
                                IShape targetShape = structureObjectShapes.Values.Where(s => s.FlowNodeIndex == flowEdge.Target).Select(s => s.OriginalShape).FirstOrDefault();
                                IShape sourceCxn = diagram.GetShapes().Where(s => s.GetSourceShapes().Select(ss => ss.EnsureOriginKey().OriginKey).Contains(sourceShape.EnsureOriginKey().OriginKey)
                                    && s.GetTargetShapes().Select(ss => ss.EnsureOriginKey().OriginKey).Contains(targetShape.EnsureOriginKey().OriginKey)).FirstOrDefault();

                                edge = null;
                                // Route points are transposed for horizontal layout and shifted by
                                // the same offset as the shapes, so lines still meet the moved
                                // symbols.
                                IPointList points = (IPointList)flowEdge.RealWorldCoordinateList2(flow, flowConfiguration);

                                try
                                {
                                    List<PointF> newCxnPoints = new List<PointF>();

                                    for (short pointIndex = 0; pointIndex < points.Count(); pointIndex++)
                                    {
                                        if (isVerticalLayout)
                                        {
                                            newCxnPoints.Add(new PointF((float)points.get_x(pointIndex) - layoutOffset.X, (float)points.get_y(pointIndex) - layoutOffset.Y));
                                        }
                                        else
                                        {
                                            newCxnPoints.Add(new PointF((float)points.get_y(pointIndex) - layoutOffset.X, (float)points.get_x(pointIndex) - layoutOffset.Y));
                                        }
                                    }

                                    // The connection keeps its original size, and CxnShape takes
                                    // the first route point as its position.
                                    cxnShapes.Add(new CxnShape(sourceCxn, sourceCxn.Size, newCxnPoints.ToArray()));
                                }
                                finally
                                {
                                    points = null;
                                }
                            }
                        }
                        finally
                        {
                            edges = null;
                        }

                        #endregion
                    }
                    finally
                    {
                        flowConfiguration = null;
                    }

                    #endregion
                }
                finally
                {
                    flow = null;
                }
            }
            finally
            {
                // Node references are cleared on every path, including exceptions, before the COM
                // layouter is released.
                foreach (var val in structureObjectShapes.Values)
                {
                    val.FlowNode = null;
                }

                Marshal.ReleaseComObject(layouter);
                layouter = null;
            }

            #endregion
            #endregion


            #region Render labels and data to canvas

            // Shapes with no resolved shape type are laid out but not drawn. A symbol type is
            // created on the canvas once per name.
            foreach (ObjectShape objectShape in structureObjectShapes.Values)
            {
                if (objectShape.OriginalShapeType != null)
                {
                    if (!canvas.SymbolTypes.ContainsKey(objectShape.OriginalShapeType.Name))
                    {
                        canvas.CreateSymbolType(objectShape.OriginalShapeType);
                    }

                    // Create a symbol at the calculated position
                    ISymbol symbol = canvas.CreateSymbol(objectShape.OriginalShapeType.Name,
                        objectShape.NewPosition, objectShape.NewSize,
                        objectShape.OriginalShapeType.DefaultPens, objectShape.OriginalShapeType.DefaultBrushes);
                    symbol.Tag = objectShape;

                    symbol.HasShadow = objectShape.OriginalShape.HasShadow;
                    symbol.IsActive = objectShape.OriginalShape.IsActive;

                    // The shape's own pen and brush replace the first slot of the type defaults.
                    // An empty array is replaced by a one-slot array, so slot 0 always exists.
                    PenInfo[] pens = symbol.Pens;

                    if (pens.Length < 1)
                    {
                        pens = new PenInfo[1];
                    }

                    pens[0] = objectShape.OriginalShape.Pen;

                    symbol.Pens = pens;

                    BrushInfo[] brushes = symbol.Brushes;

                    if (brushes.Length < 1)
                    {
                        brushes = new BrushInfo[1];
                    }

                    brushes[0] = objectShape.OriginalShape.Brush;

                    symbol.Brushes = brushes;

                    // Labels are drawn onto the new symbol through the standard renderer, with the
                    // role chosen at the start of Render.
                    StandardDiagramRenderer.RenderLabels(
                        diagram,
                        objectShape.OriginalShape,
                        culture,
                        role,
                        symbol,
                        method,
                        canvas,
                        font,
                        false,
                        null,
                        diagram.DisplayFlags,
                        renderingOptions,
                        false);
                }
            }

            // Fallback pen, in the configured connection colour, for connections whose shape type
            // has no default pens.
            PenInfo defaultCxnPen = new PenInfo(null, null, _connectionColor);

            foreach (CxnShape cxnShape in cxnShapes)
            {
                string cxnType = cxnShape.OriginalShape.Type;
                IShapeType cxnShapeType = MethodHelper.GetShapeType(method, cxnShape.OriginalShape);
                // Arrowheads fall back to the shape type's defaults when the connection shape has
                // none. The target arrow's pen falls back to the type's first default pen, and
                // then to the connection colour.
                ArrowheadInfo sourceArrow = cxnShape.OriginalShape.SourceArrow.IsEmpty ? cxnShapeType.DefaultSourceArrow : cxnShape.OriginalShape.SourceArrow;
                ArrowheadInfo targetArrow = cxnShape.OriginalShape.TargetArrow.IsEmpty ? cxnShapeType.DefaultTargetArrow : cxnShape.OriginalShape.TargetArrow;
                PenInfo defaultCxnShapeTypePen = cxnShapeType.DefaultPens.Count == 0 ? defaultCxnPen : cxnShapeType.DefaultPens.First();
                targetArrow.Pen = cxnShape.OriginalShape.Pen.IsEmpty
                    ? defaultCxnShapeTypePen
                    : cxnShape.OriginalShape.Pen;

                // When the connection has no type of its own, the shape type's name is used and
                // the shape's own pen goes into the first default pen slot. Connections with their
                // own type keep the type's pens unchanged.
                bool fallbackToCxnTypeName = false;
                if (string.IsNullOrEmpty(cxnType))
                {
                    cxnType = cxnShapeType.Name;
                    fallbackToCxnTypeName = true;
                }

                PenInfo[] pens = cxnShapeType.DefaultPens.ToArray();
                if (pens.IsNotEmpty() && !cxnShape.OriginalShape.Pen.IsEmpty && fallbackToCxnTypeName)
                {
                    pens[0] = cxnShape.OriginalShape.Pen;
                }

                ISymbol symbol = StandardDiagramRenderer.RenderConnection(cxnShape.NewPoints,
                    cxnType,
                    sourceArrow, targetArrow, method, canvas, pens, diagram.CurvatureSize, diagram, false, cxnShape.OriginalShape?.EnsureOriginKey().OriginKey);

                // Tagging the symbol with its proxy links the drawn line back to the diagram
                // connection.
                symbol.Tag = cxnShape;
            }

            #endregion

            #region Lane Drawing

            // Lane rectangles are skipped entirely when lanes are not to be rendered. The layout
            // computed above still applies.
            if (!_dontRenderLanes)
            {
                PenInfo borderPen = new PenInfo(null, null, this._borderColor);

                BrushInfo headLane = new BrushInfo(null, null, _headerLaneColor1, null);
                BrushInfo headLane2 = new BrushInfo(null, null, _headerLaneColor2, null);

                BrushInfo lane = new BrushInfo(null, null, _bodyLaneColor1, null);
                BrushInfo lane2 = new BrushInfo(null, null, _bodyLaneColor2, null);

                // More than two lanes means there is at least one lane besides HEAD and BODY. One
                // group holds HEAD and BODY and the other holds the entity lanes, and the
                // orientation decides which group forms the rows. Each row and column pair gives
                // one rectangle, with X and width from the column and Y and height from the row.
                if (laneShapes.Count > 2)
                {
                    List<LaneShape> bodyRows = new List<LaneShape>(laneShapes.Values.Where(l => l.Orientation == LaneOrientation.ColumnLike));
                    List<LaneShape> bodyCols = new List<LaneShape>(laneShapes.Values.Where(l => l.Orientation == LaneOrientation.RowLike));

                    // Rows are sorted by Y and columns by X. The int cast of the difference treats
                    // positions less than one unit apart as equal.
                    bodyRows.Sort((left, right) => ((int)(left.NewPosition.Y - right.NewPosition.Y)));
                    bodyCols.Sort((left, right) => ((int)(left.NewPosition.X - right.NewPosition.X)));

                    BrushInfo currentHeadBrush = headLane;
                    BrushInfo currentBodyBrush = lane;

                    foreach (LaneShape row in bodyRows)
                    {
                        foreach (LaneShape col in bodyCols)
                        {
                            ISymbol simpleRectangle = canvas.CreateRectangle(
                                new PointF(col.NewPosition.X, row.NewPosition.Y),
                                new SizeF(col.NewSize.Width, row.NewSize.Height),
                                SizeF.Empty, PenInfo.Empty, BrushInfo.Empty);

                            simpleRectangle.Pens = new PenInfo[] { borderPen };

                            // The header cell is the one in the HEAD pool, which is a row in
                            // vertical layout and a column in horizontal layout. It gets the
                            // fixation for the layout orientation and is labelled with the names
                            // of the lane that crosses it.
                            if ((isVerticalLayout ? row : col).InternalName.Equals(HeadLane))
                            {
                                simpleRectangle.Brushes = new BrushInfo[] { currentHeadBrush };

                                if (simpleRectangle is IFixed)
                                {
                                    ((IFixed)simpleRectangle).Fixation = isVerticalLayout ? Fixation.Vertical : Fixation.Horizontal;
                                }

                                // The label is centred, unrotated and uses the header font, the
                                // same font used to size the header node.
                                ILabel label = simpleRectangle.CreateLabel();

                                label.Port = AttributeDisplayPort.Center;
                                label.Alignment = AttributeDisplayAlignment.Center;
                                label.Rotation = 0;
                                label.Font = _headerFont;
                                label.PlainText = (isVerticalLayout ? col : row).GetDisplayName(culture, isVerticalLayout);

                                if (label is IFixed)
                                {
                                    ((IFixed)label).Fixation = isVerticalLayout ? Fixation.Vertical : Fixation.Horizontal;
                                }

                                // Header and body brushes alternate independently, so neighbouring
                                // lanes are shaded with the two colours in turn.
                                if (currentHeadBrush.Equals(headLane))
                                {
                                    currentHeadBrush = headLane2;
                                }
                                else
                                {
                                    currentHeadBrush = headLane;
                                }
                            }
                            else
                            {
                                simpleRectangle.Brushes = new BrushInfo[] { currentBodyBrush };

                                if (currentBodyBrush.Equals(lane))
                                {
                                    currentBodyBrush = lane2;
                                }
                                else
                                {
                                    currentBodyBrush = lane;
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            // Every path that does not throw returns true.
            return true;
        }

        /// <summary>
        /// Intialize all fields.
        /// </summary>
        /// <param name="headerLaneColor1">Color of head lane.</param>
        /// <param name="headerLaneColor2">Color of head lane.</param>
        /// <param name="laneColor1">Color of lane.</param>
        /// <param name="laneColor2">Color of lane.</param>
        /// <param name="borderColor">Color of border.</param>
        /// <param name="connectionColor">Color of connection.</param>
        /// <param name="isVerticalLayout">Whether it is vertical or not.</param>
        /// <param name="laneDefiningCxnAndObjTypes">Tuple of shape and object types that define a lane.</param>
        /// <param name="useHighestCompressionLevel">Whether to use the highest compression level.</param>
        private void Initialize(Color headerLaneColor1, Color headerLaneColor2, Color laneColor1, Color laneColor2, Color borderColor, Color connectionColor, bool? isVerticalLayout, List<Tuple<string, string, int>> laneDefiningCxnAndObjTypes, bool useHighestCompressionLevel = false)
        {
            // Without lane rendering the lane-defining types are dropped, so every shape except
            // notes shares the empty-key lane and Render shifts the layout by the body position.
            if (this._dontRenderLanes)
            {
                laneDefiningCxnAndObjTypes = null;
            }

            // The header font is 10 point Arial in black. The temporary Font is only used to build
            // the FontInfo and is disposed afterwards.
            using (Font font = new Font("Arial", 10.0f))
            {
                _headerFont = FontInfo.FromFont(font);
                _headerFont.Color = Color.Black;
            }

            _headerLaneColor1 = headerLaneColor1;
            _headerLaneColor2 = headerLaneColor2;
            _bodyLaneColor1 = laneColor1;
            _bodyLaneColor2 = laneColor2;

            _borderColor = borderColor;
            _connectionColor = connectionColor;

            _isVerticalLayout = isVerticalLayout;

            _laneDefiningCxnAndObjTypes = laneDefiningCxnAndObjTypes ?? new List<Tuple<string, string, int>>();

            // Defaults are compression levels Cl1 to Cl5 on both axes, lane spacing 75 and pool
            // spacing 50, all handed to the layouter in Render.
            _flowCfgInfo = new FlowCustomLayoutRenderer.FlowCfgInfo()
            {
                HorizontalCompressionLevels =
                        FlowCustomLayoutRenderer.CompressionLevels.Cl1 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl2 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl3 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl4 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl5,
                VerticalCompressionLevels =
                        FlowCustomLayoutRenderer.CompressionLevels.Cl1 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl2 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl3 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl4 |
                        FlowCustomLayoutRenderer.CompressionLevels.Cl5,
                LaneSpacing = 75,
                PoolSpacing = 50,
            };

            // Cl6 is added on both axes only when the highest level is requested.
            if (useHighestCompressionLevel)
            {
                _flowCfgInfo.HorizontalCompressionLevels |= FlowCustomLayoutRenderer.CompressionLevels.Cl6;
                _flowCfgInfo.VerticalCompressionLevels |= FlowCustomLayoutRenderer.CompressionLevels.Cl6;
            }
        }

        /// <summary>
        /// Sets a lane's horizontal extent from a pool's position and width. Y and height stay 0
        /// and are taken from the crossing row when lanes are drawn. For the BODY pool its X is
        /// recorded in the returned point.
        /// </summary>
        private PointF SetColLaneValues(SortedDictionary<string, LaneShape> laneShapes, PointF bodyPos, string colId, float posX, float width)
        {
            laneShapes[colId].NewPosition = new PointF(posX, 0);
            laneShapes[colId].NewSize = new SizeF(width, 0);

            if (colId == SwimLaneCreatingCustomLayoutRenderer.BodyLane)
            {
                bodyPos.X = posX;
            }

            return bodyPos;
        }

        /// <summary>
        /// Sets a lane's vertical extent in the same way, leaving X and width at 0. For the BODY
        /// pool its Y is recorded in the returned point.
        /// </summary>
        private PointF SetRowLaneValues(SortedDictionary<string, LaneShape> laneShapes, PointF bodyPos, string rowId, float posY, float height)
        {
            laneShapes[rowId].NewPosition = new PointF(0, posY);
            laneShapes[rowId].NewSize = new SizeF(0, height);

            if (rowId == SwimLaneCreatingCustomLayoutRenderer.BodyLane)
            {
                bodyPos.Y = posY;
            }

            return bodyPos;
        }
        #endregion

        #region Constants

        /// <summary>
        /// These names serve both as dictionary keys and as the pool IDs given to the layouter, and
        /// they mark the two pools that are not entity lanes.
        /// </summary>
        private const string BodyLane = "__BODY__";
        private const string HeadLane = "__HEAD__";

        /// <summary>
        /// COM boolean values: -1 is true and 0 is false.
        /// </summary>
        private const int VBA_FALSE = 0;
        private const int VBA_TRUE = -1;

        #endregion

        #region Fields

        private readonly bool _dontRenderLanes;
        /// <summary>
        /// Null unless set by the string-based constructor; Render treats null as lane detection
        /// off.
        /// </summary>
        private readonly bool? _useLaneDetection;

        private Color _bodyLaneColor1;
        private Color _bodyLaneColor2;
        private Color _borderColor;
        private Color _connectionColor;
        private FlowCustomLayoutRenderer.FlowCfgInfo _flowCfgInfo;
        private FontInfo _headerFont;
        private Color _headerLaneColor1;
        private Color _headerLaneColor2;
        /// <summary>
        /// Null lets each Render call choose the orientation.
        /// </summary>
        private bool? _isVerticalLayout;
        /// <summary>
        /// Each tuple is a connection type, an object type and a cap on new entities per shape, in
        /// priority order. Never null after Initialize.
        /// </summary>
        private List<Tuple<string, string, int>> _laneDefiningCxnAndObjTypes;

        #endregion

        #region Sub-Classes

        /// <summary>
        /// Class holds layout information for connections.
        /// </summary>
        private sealed class CxnShape : IZIndexed, IRenderedShape, IShapeProxy
        {
            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="CxnShape"/> class.
            /// </summary>
            /// <param name="shape">Original shape.</param>
            /// <param name="size">Shape size.</param>
            /// <param name="points">Link points.</param>
            public CxnShape(IShape shape, SizeF size, PointF[] points)
            {
                // NewPosition is the first route point, or the default point for an empty array. A
                // null array becomes an empty one and leaves the position at its default.
                this.OriginalShape = shape;

                if (points != null)
                {
                    this.NewPoints = points;
                    this.NewPosition = points.FirstOrDefault();
                }
                else
                {
                    this.NewPoints = new PointF[] { };
                }

                NewSize = size;
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets hover title.
            /// </summary>
            public string HoverTitle
            {
                get { return null; }
            }

            /// <summary>
            /// Gets link points.
            /// </summary>
            public PointF[] NewPoints { get; private set; }

            /// <summary>
            /// Gets position.
            /// </summary>
            public PointF NewPosition { get; private set; }

            /// <summary>
            /// Gets size.
            /// </summary>
            public SizeF NewSize { get; private set; }

            /// <summary>
            /// Gets the original shape.
            /// </summary>
            public IShape OriginalShape { get; private set; }

            /// <summary>
            /// Get value that defines the z-ordering of shapes while rendering.
            /// Shapes with smaller zindex value are rendered at the back (foreground) and shapes with a larger zindex will be rendered on top (background).
            /// </summary>
            public int ZIndex
            {
                // -10 is higher than the lanes' -100, so by the rule above connections are drawn
                // over the lanes.
                get { return -10; }
            }

            #endregion
        }

        /// <summary>
        /// Class holds layout information for swim lanes.
        /// </summary>
        private sealed class LaneShape : IRenderedLane, IZIndexed
        {
            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="LaneShape"/> class.
            /// </summary>
            /// <param name="internalName">Internal name.</param>
            /// <param name="orientation">Orientation.</param>
            public LaneShape(string internalName, LaneOrientation orientation)
            {
                this.InternalName = internalName;
                this.Orientation = orientation;
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the internal name.
            /// </summary>
            public string InternalName { get; private set; }

            /// <summary>
            /// Gets or sets the new position.
            /// </summary>
            public PointF NewPosition { get; set; }

            /// <summary>
            /// Gets or sets the new size.
            /// </summary>
            public SizeF NewSize { get; set; }

            /// <summary>
            /// Gets the orientation.
            /// </summary>
            public LaneOrientation Orientation { get; private set; }

            /// <summary>
            /// Gets or sets the original lane.
            /// </summary>
            public ILane OriginalLane { get; set; }

            /// <summary>
            /// Gets or sets the relevant items.
            /// </summary>
            public List<IItem> RelevantItems { get; set; }

            /// <summary>
            /// Get value that defines the z-ordering of shapes while rendering.
            /// Shapes with smaller zindex value are rendered at the back (foreground) and shapes with a larger zindex will be rendered on top (background).
            /// </summary>
            public int ZIndex
            {
                // Lanes use the lowest z-index of the proxies here, so they sit behind
                // connections.
                get { return -100; }
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Generate display name.
            /// </summary>
            /// <param name="culture">The culture.</param>
            /// <param name="isVerticalLayout">Whether it is vertical or not.</param>
            /// <returns>Generated name.</returns>
            public string GetDisplayName(CultureInfo culture, bool isVerticalLayout)
            {
                // Names are ordered by AT_NAME and joined by ", " in vertical layout and by
                // ",\r\n" in horizontal layout, where every remaining space also becomes a line
                // break. Example: "Sales Team" and "Audit" give "Audit, Sales Team" vertically and
                // "Audit,\r\nSales\r\nTeam" horizontally. A missing name shows as "?", and lanes
                // without items, such as HEAD and BODY, return an empty string.
                StringBuilder builder = new StringBuilder();

                if (this.RelevantItems != null)
                {
                    foreach (IItem item in this.RelevantItems
                        .OrderBy(i => i.GetAttributeValue("AT_NAME", culture)))
                    {
                        if (builder.Length > 0)
                        {
                            builder.Append(",")
                                .Append(isVerticalLayout
                                    ? " "
                                    : "\r\n");
                        }

                        builder.Append(item.GetAttributeValue("AT_NAME", culture, removesLineBreaks: true, dehyphenize: true) ?? "?");
                    }
                }

                if (!isVerticalLayout)
                {
                    return builder.ToString().Replace(" ", "\r\n");
                }
                else
                {
                    return builder.ToString();
                }
            }

            #endregion
        }

        /// <summary>
        /// Class holds layout information for shapes.
        /// </summary>
        private sealed class ObjectShape : IRenderedShape, IShapeProxy
        {
            #region Public Properties

            /// <summary>
            /// Gets or sets the basic shape type.
            /// </summary>
            public FlowCustomLayoutRenderer.BasicShapeType BasicShapeType { get; set; }

            /// <summary>
            /// Gets or sets the column id.
            /// </summary>
            public string ColumnId { get; set; }

            /// <summary>
            /// Gets or sets the flow node.
            /// </summary>
            public IFlowNode FlowNode { get; set; }

            /// <summary>
            /// Gets or sets the flow node index.
            /// </summary>
            public int FlowNodeIndex { get; set; }

            /// <summary>
            /// Gets or sets hover title.
            /// </summary>
            public string HoverTitle { get; set; }

            /// <summary>
            /// Gets or sets the new points.
            /// </summary>
            public PointF[] NewPoints { get; set; }

            /// <summary>
            /// Gets or sets the new position.
            /// </summary>
            public PointF NewPosition { get; set; }

            /// <summary>
            /// Gets or sets the new size.
            /// </summary>
            public SizeF NewSize { get; set; }

            /// <summary>
            /// Gets or sets the original shape.
            /// </summary>
            public IShape OriginalShape { get; set; }

            /// <summary>
            /// Gets or sets the original shape type.
            /// </summary>
            public IShapeType OriginalShapeType { get; set; }

            /// <summary>
            /// Gets or sets the predecessors.
            /// </summary>
            public string Predecessors { get; set; }

            /// <summary>
            /// Gets or sets the row id.
            /// </summary>
            public string RowId { get; set; }

            /// <summary>
            /// Gets node class.
            /// </summary>
            /// <param name="layouter">Flow cutomization renderer.</param>
            /// <returns>Node class.</returns>
            public short GetNodeClass(ILayouter layouter)
            {
                try
                {
                    // Rules and XOR, OR and AND map to the connector class, events to state,
                    // functions to task and VAC to value chain. Every other type, including SE, is
                    // laid out as a plain node.
                    switch (this.BasicShapeType)
                    {
                        case FlowCustomLayoutRenderer.BasicShapeType.Rule:
                        case FlowCustomLayoutRenderer.BasicShapeType.XOR:
                        case FlowCustomLayoutRenderer.BasicShapeType.OR:
                        case FlowCustomLayoutRenderer.BasicShapeType.AND:
                        {
                            return layouter.NcConnector;
                        }

                        case FlowCustomLayoutRenderer.BasicShapeType.Event:
                        {
                            return layouter.NcState;
                        }

                        case FlowCustomLayoutRenderer.BasicShapeType.Function:
                        {
                            return layouter.NcTask;
                        }

                        case FlowCustomLayoutRenderer.BasicShapeType.VAC:
                        {
                            return layouter.NcValueChain;
                        }

                        default:
                        {
                            return layouter.NcOther;
                        }
                    }
                }
                finally
                {
                    layouter = null;
                }
            }

            #endregion
        }

        #endregion
    }
}
