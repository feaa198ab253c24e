/*
 * Matches shapes across a base diagram and another diagram by following each shape's chain of
 * copy-source links through storage. Two shapes count as matched when their chains share any
 * origin key. Structure-building shapes with no match on the other side are reported as added or
 * removed, and the mapping method uses those sets to pair matched shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;


namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class DiagramComparisonExtensions
    {
        /// <summary>
        /// Returns origin keys of structure-building shapes in diagram whose chain shares no key
        /// with the chain of any structure-building base shape.
        /// </summary>
        public static HashSet<string> GetAddedShapesOriginKeys(this IDiagram baseDiagram, IDiagram diagram)
        {
            var baseCopySourceOriginKeys =
                baseDiagram.GetShapes().Where(s => s.IsStructureBuilding()).Select(s => s.GetCopySourceOriginKeys()).ToHashSet();
            return diagram.GetShapes().Where(s => s.IsStructureBuilding()
                                                  && baseCopySourceOriginKeys.All(k => !k.Intersect(s.GetCopySourceOriginKeys()).IsNotEmpty()))
                .Select(s => s.OriginKey).ToHashSet();
        }

        /// <summary>
        /// Starts with the shape's own key and follows copy-source links: if A was copied from B
        /// and B from C, the result is A, B, C. The walk stops when storage loads no source or when
        /// a key repeats, so a loop A to B to A yields A, B.
        /// </summary>
        public static IEnumerable<string> GetCopySourceOriginKeys(this IShape shape)
        {
            var result = new List<string>();

            var current = shape;
            var visited = new HashSet<string>();
            while (current is not null && !visited.Contains(current.OriginKey))
            {
                visited.Add(current.OriginKey);
                result.Add(current.OriginKey);
                var copySourceOriginKey = current.GetOriginKey("application/x-attribute.copy-source");
                current = current.Storage.LoadByOriginKey<IShape>(copySourceOriginKey);
            }

            return result;
        }

        /// <summary>
        /// Pairs each non-added diagram shape with the first non-removed base shape whose chain
        /// overlaps its own. Callers may pass precomputed sets to avoid recomputing them.
        /// </summary>
        public static Dictionary<string, string> GetCopySourceOriginKeyToOriginKeyMapping(this IDiagram baseDiagram, IDiagram diagram,
            HashSet<string> addedShapes = null, HashSet<string> removedShapes = null)
        {
            addedShapes ??= baseDiagram.GetAddedShapesOriginKeys(diagram);
            removedShapes ??= baseDiagram.GetRemovedShapesOriginKeys(diagram);

            var mapping = new Dictionary<string, string>();
            var baseCopySourceToOriginKeys = baseDiagram.GetShapes()
                .Where(s => !removedShapes.Contains(s.OriginKey))
                .ToDictionary(s => s, s => s.GetCopySourceOriginKeys());

            foreach (var shape in diagram.GetShapes().Where(s => !addedShapes.Contains(s.OriginKey)))
            {
                var copySourceOriginKeys = shape.GetCopySourceOriginKeys();
                foreach (var baseShapeCopySourceOriginKeys in baseCopySourceToOriginKeys.Values)
                {
                    if (baseShapeCopySourceOriginKeys.Intersect(copySourceOriginKeys).IsNotEmpty())
                    {
                        foreach (var key in copySourceOriginKeys.Union(baseShapeCopySourceOriginKeys))
                        {
                            // Example: diagram shape D copied from base shape B gives chains D, B
                            // and B, so B and D both map to D. A later overlapping diagram shape
                            // overwrites these entries.
                            mapping[key] = shape.OriginKey;
                        }

                        break;
                    }
                }
            }

            return mapping;
        }

        /// <summary>
        /// Mirrors GetAddedShapesOriginKeys with the diagrams swapped, comparing base
        /// structure-building shapes against every structure-building chain in diagram.
        /// </summary>
        public static HashSet<string> GetRemovedShapesOriginKeys(this IDiagram baseDiagram, IDiagram diagram)
        {
            var copySourceOriginKeys =
                diagram.GetShapes().Where(s => s.IsStructureBuilding()).Select(s => s.GetCopySourceOriginKeys()).ToHashSet();
            return baseDiagram.GetShapes().Where(s => s.IsStructureBuilding()
                                                      && copySourceOriginKeys.All(k => !k.Intersect(s.GetCopySourceOriginKeys()).IsNotEmpty()))
                .Select(s => s.OriginKey).ToHashSet();
        }
    }
}
