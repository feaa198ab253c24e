/*
 * Orders a set of elements by density reachability in the manner of the OPTICS clustering scheme,
 * using a caller-supplied distance function, an inclusive neighborhood radius and a minimum
 * neighbor count. RunOpticsAlgorithm wraps each element in a Point. It then repeatedly picks an
 * unprocessed point and emits it. When that point has a core distance, the method grows a seed
 * list ordered by reachability distance, and the next points to emit come from that list. The
 * processed flag and reachability distance on each Point are mutable state shared by GetNeighbors,
 * GetCoreDistance and UpdateSeeds, so every run builds fresh Points.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Rendering.ClusterAnalysis
{
    [Obsolete]
    internal sealed class Optics<T>
    {
        private readonly DistanceGetter _distanceGetter;
        /// <summary>
        /// Inclusive radius: a distance equal to it still counts as a neighbor, while a NaN
        /// distance never passes the comparison.
        /// </summary>
        private readonly float _epsilon;
        private readonly int _minPts;

        internal Optics(DistanceGetter distanceGetter, float epsilon, int minPts)
        {
            if(distanceGetter == null)
            {
                throw new ArgumentException(string.Empty, nameof(distanceGetter));
            }

            _distanceGetter = distanceGetter;
            _epsilon = epsilon;
            _minPts = minPts;
        }

        internal delegate float DistanceGetter(T element1, T element2);

        /// <summary>
        /// Returns every input element exactly once, as Points in processing order; a
        /// ReachabilityDistance left at NaN marks a point that no earlier core point reached, which
        /// is where a new expansion starts.
        /// </summary>
        internal List<Point> RunOpticsAlgorithm(IEnumerable<T> data)
        {
            // Create a point for every element
            var allPoints = new List<Point>();
            foreach(T element in data)
            {
                allPoints.Add(new Point(element));
            }

            var result = new List<Point>();
            foreach(Point p in allPoints)
            {
                if(p.IsUnprocessed)
                {
                    List<Neighbor> neighbors = GetNeighbors(allPoints, p);
                    p.MarkAsProcessed();
                    result.Add(p);
                    var seeds = new List<Point>();
                    float coreDistance = GetCoreDistance(neighbors);
                    // A point with fewer than minPts neighbors is emitted on its own; because it
                    // is now processed, no later core point can give it a reachability distance.
                    if(float.IsNaN(coreDistance))
                    {
                        continue;
                    }

                    UpdateSeeds(seeds, p, neighbors, coreDistance);
                    // Each pass takes the seed with the smallest reachability, since UpdateSeeds
                    // keeps the list sorted ascending; seeds that are core points add their own
                    // unprocessed neighbors or lower their values.
                    while(seeds.Count > 0)
                    {
                        Point nextSeed = seeds[0];
                        seeds.RemoveAt(0);

                        List<Neighbor> neighborsOfNextSeed = GetNeighbors(allPoints, nextSeed);
                        nextSeed.MarkAsProcessed();
                        result.Add(nextSeed);
                        float nextCoreDistance = GetCoreDistance(neighborsOfNextSeed);
                        if(float.IsNaN(nextCoreDistance))
                        {
                            continue;
                        }

                        UpdateSeeds(seeds, nextSeed, neighborsOfNextSeed, nextCoreDistance);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Neighbors arrive sorted ascending, so this is the distance to the minPts-th closest one,
        /// including the point itself when its self-distance is within the radius. Example: minPts
        /// 3 and distances 0, 1.5, 2, 4 give 2; with only two neighbors the result is NaN.
        /// </summary>
        private float GetCoreDistance(List<Neighbor> neighbors)
        {
            if(neighbors.Count < this._minPts)
            {
                return float.NaN;
            }

            return neighbors[this._minPts - 1].Distance;
        }

        private List<Neighbor> GetNeighbors(List<Point> allPoints, Point point)
        {
            var neighbors = new List<Neighbor>();
            foreach(Point p in allPoints)
            {
                float eps = _distanceGetter.Invoke(point.Element, p.Element);
                if(eps <= this._epsilon)
                {
                    neighbors.Add(new Neighbor(p, eps));
                }
            }

            neighbors.Sort((left, right) =>
            {
                float comp = left.Distance - right.Distance;
                if(comp < 0)
                {
                    return -1;
                }

                if(comp > 0)
                {
                    return 1;
                }

                return 0;
            });
            return neighbors;
        }

        private void UpdateSeeds(List<Point> seeds, Point point, List<Neighbor> neighbors, float coreDistance)
        {
            foreach (Neighbor n in neighbors)
            {
                if (!n.Point.IsUnprocessed)
                {
                    continue;
                }

                // Reachability from this core point is never below its core distance. Example:
                // core distance 2 gives 2 for a neighbor at 1 and 3 for a neighbor at 3. A point
                // keeps the smaller of this and any earlier value, and joins the seeds only the
                // first time it is reached.
                var newDist = Math.Max(coreDistance, this._distanceGetter.Invoke(point.Element, n.Point.Element));
                if(float.IsNaN(n.Point.ReachabilityDistance))
                {
                    n.Point.ReachabilityDistance = newDist;
                    seeds.Add(n.Point);
                }
                else if(newDist < n.Point.ReachabilityDistance)
                {
                    n.Point.ReachabilityDistance = newDist;
                }
            }

            // Ascending order puts the most reachable seed at index 0 for the expansion loop;
            // List.Sort is not stable, so seeds with equal reachability may come out in any order.
            seeds.Sort((left, right) =>
            {
                float comp = left.ReachabilityDistance - right.ReachabilityDistance;
                if(comp < 0)
                {
                    return -1;
                }

                if(comp > 0)
                {
                    return 1;
                }

                return 0;
            });
        }

        internal sealed class Point
        {
            /// <summary>
            /// NaN until UpdateSeeds first reaches the point; UpdateSeeds uses this to tell new
            /// seeds from ones already listed.
            /// </summary>
            private float _reachabilityDistance;

            internal Point(T element)
            {
                this.Element = element;
                this._reachabilityDistance = float.NaN;
                this.IsUnprocessed = true;
            }

            internal T Element { get; }

            internal bool IsUnprocessed { get; private set; }

            internal float ReachabilityDistance
            {
                get => this._reachabilityDistance;
                set => this._reachabilityDistance = value;
            }

            internal void MarkAsProcessed()
            {
                this.IsUnprocessed = false;
            }
        }

        private sealed class Neighbor
        {
            private readonly Point _point;

            internal Neighbor(Point point, float distance)
            {
                this._point = point;
                this.Distance = distance;
            }

            internal float Distance { get; }

            internal Point Point => this._point;
        }
    }
}
