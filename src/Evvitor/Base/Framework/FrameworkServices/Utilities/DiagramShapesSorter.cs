/*
 * Assigns each shape kept by the constructor's filter a 1-based sort position that follows the
 * connection graph, so a shape is normally placed only after its connected source shapes, unless a
 * cycle leads back to it. The constructor filters and ranks the shapes by geometry or by Z-order
 * and key. That primary rank only breaks ties, such as the order in which one shape's targets are
 * visited. generateSortOrder then walks depth-first from source-less shapes, parking shapes whose
 * sources are still unplaced by depth and releasing them later, deepest first. The resulting
 * positions back FinalSortPositions and Compare, which orders shapes outside the sorted set after
 * it.
 */
using Evvitor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

#pragma warning disable S3358

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public class DiagramShapesSorter : IComparer<IShape>
    {
        #region Private Fields

        /// <summary>
        /// Filtered shapes in primary order; every graph walk intersects neighbours with this list,
        /// so shapes outside it are ignored as sources and targets.
        /// </summary>
        private readonly List<IShape> _shapes;
        /// <summary>
        /// Replaced in generateSortOrder by a map of every shape in _shapes, where 0 means not
        /// placed yet and placed shapes get 1, 2, 3 and so on.
        /// </summary>
        private Dictionary<IShape, int> _finalSortPosition = new Dictionary<IShape, int>();
        /// <summary>
        /// 1-based rank from the constructor's sort, e.g. the third shape after sorting maps to 3;
        /// used to order sibling targets and to pick which stuck shape to force.
        /// </summary>
        private readonly Dictionary<IShape, int> _primarySortPositions = new Dictionary<IShape, int>();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The primary positions must be filled before generateSortOrder runs, because the graph
        /// walk orders targets by them.
        /// </summary>
        public DiagramShapesSorter(List<IShape> shapes, bool isVerticalLayout = true, bool useGeometricalInformation = true, Comparison<IShape> secondarySorting = null)
        {
            Comparison<IShape> compareShapes = useGeometricalInformation ? compareShapesByPosition : compareShapesAndSorting;

            // Keeps only shapes with an item that is not of kind CXN and that pass
            // IsStructureNode.
            _shapes = new List<IShape>(shapes.Where(s => s.Item != null && s.Item.Kind != ItemKind.CXN && IsStructureNode(s)));

            _shapes.Sort(compareShapes);

            int count = 1;

            foreach (var shape in _shapes)
            {
                _primarySortPositions[shape] = count++;
            }

            generateSortOrder();

            #region Local Methods

            // With a vertical layout, shapes compare by centre X first and centre Y on ties; e.g.
            // centres (10,50) and (10,20) tie on X, the Y difference is 30, and Math.Sign gives 1,
            // so the left shape sorts after the right one.
            int compareShapesByPosition(IShape left, IShape right)
            {
                float compareResult = isVerticalLayout ? GetCenter(left).X - GetCenter(right).X : GetCenter(left).Y - GetCenter(right).Y;

                if (compareResult == 0)
                {
                    compareResult = isVerticalLayout ? GetCenter(left).Y - GetCenter(right).Y : GetCenter(left).X - GetCenter(right).X;
                }

                return Math.Sign(compareResult);
            }

            // Orders by ZIndex, then by secondarySorting when it is supplied and gives a non-zero
            // result, and finally by the items' OriginKey.
            int compareShapesAndSorting(IShape left, IShape right)
            {
                if (left.ZIndex.Equals(right.ZIndex))
                {
                    if (secondarySorting != null && secondarySorting(left, right) != 0)
                    {
                        return secondarySorting(left, right);
                    }

                    _ = left.EnsureOriginKey();
                    _ = right.EnsureOriginKey();

                    return left.Item.OriginKey.CompareTo(right.Item.OriginKey);
                }

                return left.ZIndex.CompareTo(right.ZIndex);
            }

            #endregion Local Methods
        }

        public DiagramShapesSorter(IDiagram diagram, bool isVerticalLayout = true, bool useGeometricalInformation = true, Comparison<IShape> secondarySorting = null) : this(diagram != null ? [.. diagram.GetShapes()] : null, isVerticalLayout, useGeometricalInformation, secondarySorting)
        {
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Empty when no structure shapes were found, since the final dictionary is only filled
        /// when there is something to sort.
        /// </summary>
        public IReadOnlyDictionary<IShape, int> FinalSortPositions => _primarySortPositions.IsEmpty() ? new Dictionary<IShape, int>() : _finalSortPosition.AsReadOnly();

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// A null shape yields (0,0).
        /// </summary>
        private static PointF GetCenter(IShape shape)
        {
            if (shape == null)
            {
                return PointF.Empty;
            }

            // A shape whose position is exactly (0,0) counts as unplaced and gets a centre at
            // int.MaxValue, so it sorts after all placed shapes.
            if (shape.Position == PointF.Empty)
            {
                return new PointF(int.MaxValue, int.MaxValue);
            }

            return new PointF(shape.Position.X + (shape.Size.Width / 2), shape.Position.Y + (shape.Size.Height / 2));
        }

        /// <summary>
        /// Shapes in the sorted set compare by final position, and all others come after them.
        /// </summary>
        public int Compare(IShape x, IShape y)
        {
            // When neither shape is in the set, each is ranked by its first connected source that
            // is in the set, then by its first such target, and lastly by OriginKey. For example,
            // sources at positions 3 and 5 put x before y.
            if (!_finalSortPosition.ContainsKey(x) && !_finalSortPosition.ContainsKey(y))
            {
                var sourceSortPositionX = x.GetSourceShapes().FirstOrDefault(_finalSortPosition.ContainsKey);
                var sourceSortPositionY = y.GetSourceShapes().FirstOrDefault(_finalSortPosition.ContainsKey);
                var targetSortPositionX = x.GetTargetShapes().FirstOrDefault(_finalSortPosition.ContainsKey);
                var targetSortPositionY = y.GetTargetShapes().FirstOrDefault(_finalSortPosition.ContainsKey);

                if (sourceSortPositionX != null && sourceSortPositionY != null && !sourceSortPositionX.Equals(sourceSortPositionY))
                {
                    return _finalSortPosition[sourceSortPositionX].CompareTo(_finalSortPosition[sourceSortPositionY]);
                }
                else if (targetSortPositionX != null && targetSortPositionY != null && !targetSortPositionX.Equals(targetSortPositionY))
                {
                    return _finalSortPosition[targetSortPositionX].CompareTo(_finalSortPosition[targetSortPositionY]);
                }

                _ = x.EnsureOriginKey();
                _ = y.EnsureOriginKey();

                return x.OriginKey.CompareTo(y.OriginKey);
            }
            else if (!_finalSortPosition.ContainsKey(x))
            {
                // Only x lacks a position, so it goes after y.
                return 1;
            }
            else if (!_finalSortPosition.ContainsKey(y))
            {
                return -1;
            }

            // Both shapes are in the set, so their final positions decide the order.
            return _finalSortPosition.GetValue(x).CompareTo(_finalSortPosition.GetValue(y));
        }

        /// <summary>
        /// A null shape or a shape without an item is never a structure node.
        /// </summary>
        public bool IsStructureNode(IShape shape)
        {
            if (shape == null || shape.Item == null)
            {
                return false;
            }

            return ShapeUtility.IsStructureBuilding(shape);
        }

        /// <summary>
        /// Called after a pass over one parked depth left shapes behind; count is the list size at
        /// the start of that pass, so an equal size means the pass placed nothing.
        /// </summary>
        private void EvaluateRemainingUnfollowedPathes(Dictionary<int, List<IShape>> allUnfollowedPathes, ref int finalPos, ref int levelToCheck, ref int skipCounter, List<IShape> currentUnfollowedPathes, int count)
        {
            // All depths have been tried and none moved, so the parked shape with the lowest
            // primary rank is forced into place to break the deadlock, and its targets are walked.
            if (allUnfollowedPathes.Count <= (skipCounter + 1) && count == currentUnfollowedPathes.Count)
            {
                IShape unfollowedShape = currentUnfollowedPathes.OrderBy(x => _primarySortPositions[x]).First();

                setFinalSortPosition(unfollowedShape, ref finalPos);
                removeFromUnfollowedPathes(allUnfollowedPathes, unfollowedShape);

                _ = evaluateShapesRecusively(allUnfollowedPathes, ShapeUtility.GetConnectedTargetShapes(unfollowedShape).Intersect(_shapes).OrderBy(x => _primarySortPositions[x]), ref finalPos, levelToCheck);
            }
            else if (count == currentUnfollowedPathes.Count)
            {
                // Nothing moved at this depth, so the next lower parked depth is tried. For
                // example, with keys {4,3} and skipCounter 0, the skip of 1 selects 3.
                levelToCheck = allUnfollowedPathes.Keys.OrderByDescending(x => x).Skip(++skipCounter).First();
            }
            else
            {
                // Progress was made, so 0 ends the caller's do-while and the outer loop restarts
                // from the deepest parked depth.
                levelToCheck = 0;
            }
        }

        /// <summary>
        /// Places each unplaced shape of one sibling set and then its targets depth-first; returns
        /// true when some shape had to be parked, which tells the caller to park its remaining
        /// siblings too.
        /// </summary>
        private bool evaluateShapesRecusively(Dictionary<int, List<IShape>> allUnfollowedPathes, IEnumerable<IShape> parallelShapes, ref int finalPos, int depths = 2)
        {
            bool unfollowedPathExists = false;

            foreach (IShape shape in parallelShapes)
            {
                if (!hasFinalPosition(shape))
                {
                    // After one sibling is parked, the later siblings are parked behind it at the
                    // same depth, which keeps their relative order.
                    if (unfollowedPathExists)
                    {
                        allUnfollowedPathes.GetOrAdd(depths, _ => []).Add(shape);
                        continue;
                    }

                    var intersectMatches = ShapeUtility.GetConnectedSourceShapes(shape).Intersect(_shapes);

                    // A source that this shape can reach through unplaced shapes lies on a cycle
                    // and is ignored, otherwise shapes on a loop could never be placed.
                    if (intersectMatches.Any(x => !hasFinalPosition(x) && !uncalculatedPathExists(shape, x)))
                    {
                        allUnfollowedPathes.GetOrAdd(depths, _ => []).Add(shape);
                        unfollowedPathExists = true;
                        continue;
                    }

                    setFinalSortPosition(shape, ref finalPos);
                    removeFromUnfollowedPathes(allUnfollowedPathes, shape);

                    // The flag takes the child walk's result, so a parked descendant also parks
                    // the remaining siblings of this set.
                    unfollowedPathExists = evaluateShapesRecusively(allUnfollowedPathes, ShapeUtility.GetConnectedTargetShapes(shape).Intersect(_shapes).OrderBy(x => _primarySortPositions[x]), ref finalPos, depths + 1);
                }
            }

            return unfollowedPathExists;
        }

        /// <summary>
        /// Fills _finalSortPosition by walking the graph from source-less shapes and draining
        /// parked shapes. A final sweep gives any shape still at 0 the next free numbers.
        /// </summary>
        private void generateSortOrder()
        {
            if (_shapes.IsEmpty())
            {
                return;
            }

            _finalSortPosition = _shapes.ToDictionary(x => x, _ => 0);

            Dictionary<int, List<IShape>> allUnfollowedPathes = [];

            // Start shapes are those with no connected source in _shapes; Where keeps their
            // primary order.
            var startShapes = _shapes.Where(x => ShapeUtility.GetConnectedSourceShapes(x).Intersect(_shapes).IsEmpty()).ToList();

            // When every shape has a source, for example in a pure cycle, the walk starts from the
            // first shape in primary order.
            if (startShapes.IsEmpty())
            {
                startShapes = [_shapes.First()];
            }

            List<List<IShape>> groupedStartShapes = GetConnectedStartShapes(startShapes);

            int counter = 1;

            try
            {
                foreach (var startShapeGroup in groupedStartShapes)
                {
                    bool unfollowedPathExists = false;

                    foreach (var startShape in startShapeGroup)
                    {
                        if (unfollowedPathExists)
                        {
                            // Start shapes waiting behind a parked path are kept at depth 1, the
                            // lowest depth the walk uses.
                            allUnfollowedPathes.GetOrAdd(1, _ => []).Add(startShape);
                            continue;
                        }

                        setFinalSortPosition(startShape, ref counter);

                        unfollowedPathExists = evaluateShapesRecusively(allUnfollowedPathes, ShapeUtility.GetConnectedTargetShapes(startShape).Intersect(_shapes).OrderBy(x => _primarySortPositions[x]), ref counter, 2);
                    }

                    while (allUnfollowedPathes.Count > 0)
                    {
                        var depth = allUnfollowedPathes.Keys.Max();
                        var depthCounter = 0;

                        do
                        {
                            var currentUnfollowedPathes = allUnfollowedPathes[depth];
                            var count = currentUnfollowedPathes.Count;

                            // Iterates over a copy because placing shapes removes them from this
                            // same list.
                            foreach (IShape shape in currentUnfollowedPathes.ToList())
                            {
                                if (hasFinalPosition(shape))
                                {
                                    removeFromUnfollowedPathes(allUnfollowedPathes, shape);
                                    continue;
                                }

                                // A parked shape is released only when no other parked shape can
                                // still reach it through unplaced shapes.
                                if (!allUnfollowedPathes.SelectMany(x => x.Value).Except(shape.YieldThis()).Any(x => uncalculatedPathExists(x, shape)))
                                {
                                    setFinalSortPosition(shape, ref counter);

                                    removeFromUnfollowedPathes(allUnfollowedPathes, shape);

                                    evaluateShapesRecusively(allUnfollowedPathes, ShapeUtility.GetConnectedTargetShapes(shape).Intersect(_shapes).OrderBy(x => _primarySortPositions[x]), ref counter, depth);
                                }
                            }

                            // An emptied depth list has also been removed from the dictionary, so
                            // this depth is finished.
                            if (currentUnfollowedPathes.IsEmpty())
                            {
                                break;
                            }

                            EvaluateRemainingUnfollowedPathes(allUnfollowedPathes, ref counter, ref depth, ref depthCounter, currentUnfollowedPathes, count);
                        }
                        while (depth > 0 && allUnfollowedPathes.Count > 0 && allUnfollowedPathes.ContainsKey(depth));
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and not rethrown, and the sweep below still numbers every
                // unplaced shape.
                exception.LogException();
            }

            // Every shape left at 0 gets the next counter values, so all shapes end with distinct
            // positive positions.
            foreach (var (shape, _) in _finalSortPosition.ToList().Where(x => x.Value == 0))
            {
                setFinalSortPosition(shape, ref counter);
            }
        }

        /// <summary>
        /// Returns the shape plus everything reachable through its targets in _shapes; the shared
        /// visited list stops cycles and keeps the result free of repeats.
        /// </summary>
        private IEnumerable<IShape> getAllSuccessors(IShape shape, List<IShape> visited = null)
        {
            visited ??= [];

            if (visited.Contains(shape))
            {
                return [];
            }

            visited.Add(shape);

            var connectedShapes = new List<IShape> { shape };

            foreach (var connectedShape in ShapeUtility.GetConnectedTargetShapes(shape).Intersect(_shapes))
            {
                connectedShapes.AddRange(getAllSuccessors(connectedShape, visited));
            }

            return connectedShapes;
        }

        /// <summary>
        /// Greedy grouping: a start shape joins the first group holding a member that shares a
        /// successor with it, and groups are never merged afterward.
        /// </summary>
        private List<List<IShape>> GetConnectedStartShapes(List<IShape> startShapes)
        {
            List<List<IShape>> groupedShapes = [];

            foreach (var shape in startShapes)
            {
                var existingGroup = groupedShapes.FirstOrDefault(x => x.Any(s => hasCommonSuccessors(s, shape)));

                if (existingGroup == null)
                {
                    existingGroup = [];
                    groupedShapes.Add(existingGroup);
                }

                existingGroup.Add(shape);
            }

            return groupedShapes;
        }

        /// <summary>
        /// Each shape is part of its own successor set, so a shape reachable from the other one
        /// also counts as common.
        /// </summary>
        private bool hasCommonSuccessors(IShape shape1, IShape shape2)
        {
            var successors1 = getAllSuccessors(shape1);
            var successors2 = getAllSuccessors(shape2);

            return successors1.Intersect(successors2).IsNotEmpty();
        }

        /// <summary>
        /// A shape counts as placed when its stored value is greater than 0.
        /// </summary>
        private bool hasFinalPosition(IShape shape) => _finalSortPosition.GetValue(shape) > 0;

        private void removeFromUnfollowedPathes(Dictionary<int, List<IShape>> allUnfollowedPathes, IShape shape)
        {
            // Iterates over a copy so that depth keys whose lists become empty can be removed
            // during the loop.
            foreach (var item in allUnfollowedPathes.ToList())
            {
                _ = item.Value.Remove(shape);

                if (item.Value.IsEmpty())
                {
                    _ = allUnfollowedPathes.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Assigns only once and advances the counter only on assignment, so positions stay
        /// consecutive and are never renumbered.
        /// </summary>
        private void setFinalSortPosition(IShape shape, ref int finalPos)
        {
            if (_finalSortPosition.GetValue(shape) == 0)
            {
                _finalSortPosition[shape] = finalPos++;
            }
        }

        /// <summary>
        /// True when endShape is reachable from startShape by following targets that have no final
        /// position yet. Placed shapes block the path.
        /// </summary>
        private bool uncalculatedPathExists(IShape startShape, IShape endShape, HashSet<IShape> visited = null)
        {
            if (startShape.Equals(endShape))
            {
                return true;
            }

            visited ??= [];

            if (visited.Contains(startShape))
            {
                return false;
            }

            _ = visited.Add(startShape);

            foreach (var targetShape in ShapeUtility.GetConnectedTargetShapes(startShape).Intersect(_shapes))
            {
                if (!hasFinalPosition(targetShape) && uncalculatedPathExists(targetShape, endShape, visited))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Private Methods
    }
}

#pragma warning restore S3358
