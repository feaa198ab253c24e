/*
 * Builds a comparison view of a diagram against its release base diagram: shapes from both
 * diagrams are paired by matching keys, shapes only in the new diagram are marked added, and
 * changed pairs are marked modified. Shapes only in the base are copied into the new diagram and
 * marked removed. Apply drives the flow. It sorts both shape lists, fills a key-to-pair dictionary
 * through CreateShapeMapping or its legacy fallback, marks shapes, extends the dictionary with
 * every relevant key, and then calls CompleteAndHealPathes to re-wire copied shapes and to prune
 * or split connectors. That dictionary is the shared state. Several keys can point to the same
 * pair, so later steps can look a shape up by any of its keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Rendering.LayoutConfigProviders;
public class MergedShapesProvider : IShapesProvider, IDiagramHash
{
    /// <summary>
    /// Attribute type under which the comparison symbol display is added to every marked shape.
    /// </summary>
    private const string COMPARISON_SYMBOL_ATTRIBUTE_TYPE =
        "ATX_COMPARISON_SYMBOL";

    /// <summary>
    /// Attribute holding a shape's key in the base diagram; where present it is preferred over
    /// OriginKey for pairing and lookups.
    /// </summary>
    private const string BASE_SHAPE_KEY_ATTRIBUTE_TYPE =
        "application/x-attribute.release-cycle.base-shape-key";

    /// <summary>
    /// Cached flag on the new item telling whether it equals its base counterpart; Apply computes
    /// it only while it is still unset.
    /// </summary>
    private const string IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE =
        "application/x-attribute.is-unmodified-copy";

    /// <summary>
    /// Context whose Method is used by Filter.
    /// </summary>
    readonly IContext _context;

    public MergedShapesProvider(IContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Runs four passes over the new diagram after the map has been completed, so that
    /// FindNewShapeInMap can resolve a neighbour by any of its keys.
    /// </summary>
    static void CompleteAndHealPathes(
        RenderDiagram newRenderDiagram,
        List<RenderShape> sortedNewShapes,
        Dictionary<string, (RenderShape, RenderShape)> combinedShapesMap,
        List<(RenderShape oldShape, RenderShape newShape)> copiedShapes)
    {
        // Copied shapes still refer to base-diagram neighbours; each neighbour is replaced by its
        // new-side counterpart from the map, and neighbours with no entry are dropped.
        foreach (var (baseShape, renderShape) in copiedShapes)
        {
            foreach (var map in baseShape.GetSourceShapes()
                         .Select(x => FindNewShapeInMap(x, combinedShapesMap))
                         .ExcludeNullValues())
            {
                renderShape.AddSourceShape(map);
            }

            foreach (var map in baseShape.GetTargetShapes()
                         .Select(x => FindNewShapeInMap(x, combinedShapesMap))
                         .ExcludeNullValues())
            {
                renderShape.AddTargetShape(map);
            }
        }

        // Iterates a snapshot because redundant copied connectors are removed from copiedShapes
        // inside the loop, which also keeps them out of the path search in the next pass.
        foreach (var copiedShape in copiedShapes.ToList())
        {
            var renderShape = copiedShape.newShape;
            if (renderShape.Item.Kind != ItemKind.CXN)
            {
                continue;
            }

            var source = renderShape.GetSourceShapes().FirstOrDefault();
            var target = renderShape.GetTargetShapes().FirstOrDefault();
            // Only connectors whose both ends were already in the new diagram are checked; copied
            // ends are not in sortedNewShapes.
            var sourceExistInNewDiagram = sortedNewShapes.Contains(source);
            var targetExistInNewDiagram = sortedNewShapes.Contains(target);
            if ( !sourceExistInNewDiagram || !targetExistInNewDiagram )
            {
                continue;
            }

            // If the ends are still linked by a route that avoids this connector, the copied
            // connector is deleted; for example, a removed A→B is dropped when the new diagram has
            // A→X→B.
            var path = GetPath(source, target, x => x != renderShape);
            if ( path.IsNotEmpty() )
            {
                newRenderDiagram.Storage.Delete(renderShape.PrimaryKey);
                copiedShapes.Remove(copiedShape);
            }
        }

        // Added connectors are the entries with no base shape.
        foreach (var generatedEmptyRelationship in combinedShapesMap.Values
                     .Where(x => x.Item1 == null))
        {
            var renderShape = generatedEmptyRelationship.Item2;
            if (renderShape.Item.Kind != ItemKind.CXN)
            {
                continue;
            }

            var source = renderShape.GetSourceShapes().FirstOrDefault();
            var target = renderShape.GetTargetShapes().FirstOrDefault();
            var sourceExistInNewDiagram = sortedNewShapes.Contains(source);
            var targetExistInNewDiagram = sortedNewShapes.Contains(target);
            if ( !sourceExistInNewDiagram || !targetExistInNewDiagram )
            {
                continue;
            }

            // The search may step only over copied shapes besides the two ends, and the ends are
            // stripped from the result, so a non-empty result means a chain through at least one
            // copied node; for example, added A→B with copied A→R→B gives [A,R,B] minus ends =
            // [R], and the added connector is deleted.
            var path = GetPath(
                    source,
                    target,
                    x => x == source
                      || x == target
                      || copiedShapes.Any(y => y.newShape == x))
                .Except([source, target]);
            if ( path.IsNotEmpty() )
            {
                newRenderDiagram.Storage.Delete(renderShape.PrimaryKey);
            }
        }

        // Splits connectors holding several sources or several targets, but not both, into one
        // connector per extra end; map values repeat across keys, so a connector may be visited
        // again, by then with single ends.
        foreach (var shape in combinedShapesMap.Values
                     .Where(x => x.Item2.Item.Kind == ItemKind.CXN))
        {
            var renderShape = shape.Item2;
            var sourceShapes = renderShape.GetSourceShapes();
            var targetShapes = renderShape.GetTargetShapes();
            if ( sourceShapes.Count() > 1 && targetShapes.Count() > 1 )
            {
                continue;
            }

            // Each extra source moves to a new transient connector sharing type, item, pen and
            // diagram, aimed at the first target; for example, sources S1,S2 with target T leave
            // S1→T and add S2→T. ToList takes a snapshot because sources are removed in the loop.
            foreach (var newShape in sourceShapes.Skip(1).ToList())
            {
                var objectRenderShape = newRenderDiagram.GetOrCreateRenderShape(
                    newRenderDiagram.Storage.CreateTransientShape());
                objectRenderShape.Type = renderShape.Type;
                objectRenderShape.Item = renderShape.Item;
                objectRenderShape.Diagram = newRenderDiagram;
                objectRenderShape.Pen = renderShape.Pen;

                renderShape.RemoveSourceShape(newShape);
                objectRenderShape.AddSourceShape(newShape);

                objectRenderShape.AddTargetShape(targetShapes.FirstOrDefault());
            }

            // Same for extra targets; each new connector starts at the first source.
            foreach (var newShape in targetShapes.Skip(1).ToList())
            {
                var objectRenderShape = newRenderDiagram.GetOrCreateRenderShape(
                    newRenderDiagram.Storage.CreateTransientShape());
                objectRenderShape.Type = renderShape.Type;
                objectRenderShape.Item = renderShape.Item;
                objectRenderShape.Diagram = newRenderDiagram;
                objectRenderShape.Pen = renderShape.Pen;

                renderShape.RemoveTargetShape(newShape);
                objectRenderShape.AddTargetShape(newShape);

                objectRenderShape.AddSourceShape(sourceShapes.FirstOrDefault());
            }
        }
    }

    /// <summary>
    /// Registers each pair under the OriginKey and base-shape-key attribute of both its shapes;
    /// iterates a snapshot because the map is written in the loop, and on a key clash the last
    /// write wins.
    /// </summary>
    static void CompleteShapeMapWithAllRelevantKeys(
        Dictionary<string, (RenderShape baseShape, RenderShape newShape)>
            combinedShapesMap)
    {
        foreach (var shape in combinedShapesMap.Values.ToList())
        {
            var (baseShape, newShape) = shape;
            if (baseShape is not null)
            {
                var key = baseShape.OriginKey;
                combinedShapesMap[key] = (baseShape, newShape);

                key = baseShape.GetAttributeValue<string>(
                    BASE_SHAPE_KEY_ATTRIBUTE_TYPE);
                if (!string.IsNullOrEmpty(key))
                {
                    combinedShapesMap[key] = (baseShape, newShape);
                }
            }

            if (newShape is not null)
            {
                var key = newShape.OriginKey;
                combinedShapesMap[key] = (baseShape, newShape);

                key = newShape.GetAttributeValue<string>(
                    BASE_SHAPE_KEY_ATTRIBUTE_TYPE);
                if (!string.IsNullOrEmpty(key))
                {
                    combinedShapesMap[key] = (baseShape, newShape);
                }
            }
        }
    }

    // This method is needed, because base diagram shapes and new diagram
    // shapes can have different origin keys. In old RTT data those keys were
    // generated based on OriginKey of the containing diagram (not the shape).
    // In the new version, those keys do not depend on this value, which
    // can cause problems with mapping.
    static Dictionary<string, (RenderShape baseShape, RenderShape newShape)>
        CreateShapeMapping(
            List<RenderShape> baseShapes,
            List<RenderShape> newShapes)
    {
        // Base-shape-key pairing is used only when each side has at least one shape carrying the
        // attribute; otherwise copy-key pairing takes over.
        if ( baseShapes.All(
                    x => x.GetAttributeValue<string>(
                             BASE_SHAPE_KEY_ATTRIBUTE_TYPE) == null)
          || newShapes.All(
                    x => x.GetAttributeValue<string>(
                             BASE_SHAPE_KEY_ATTRIBUTE_TYPE) == null) )
        {
            return CreateShapeMappingsLegacy(baseShapes, newShapes);
        }

        // Shapes are grouped by the attribute, falling back to OriginKey.
        var baseGroups = baseShapes.GroupBy(
            x => x.GetAttributeValue<string>(BASE_SHAPE_KEY_ATTRIBUTE_TYPE)
              ?? x.OriginKey);
        var newGroups = newShapes.GroupBy(
            x => x.GetAttributeValue<string>(BASE_SHAPE_KEY_ATTRIBUTE_TYPE)
              ?? x.OriginKey);

        var baseDict = new Dictionary<string, RenderShape>();
        // In each group the first shape in sorted order takes the group key and the rest go under
        // their own OriginKey; for example, base group K = [A,B] and new group K = [C] give (A,C)
        // under K, with B under B.OriginKey paired only if the new side has that key.
        foreach (var group in baseGroups)
        {
            baseDict[group.Key] = group.First();
            foreach (var shape in group.Skip(1))
            {
                baseDict[shape.OriginKey] = shape;
            }
        }

        var newDict = new Dictionary<string, RenderShape>();
        foreach (var group in newGroups )
        {
            newDict[group.Key] = group.First();
            foreach (var shape in group.Skip(1))
            {
                newDict[shape.OriginKey] = shape;
            }
        }

        var mapping = new Dictionary<string, (RenderShape, RenderShape)>();

        foreach (var kv in baseDict)
        {
            kv.Deconstruct(out var key, out var baseShape);

            // The tuple is a value type, so changing Item1 alters only the local copy; the write
            // back to mapping stores it.
            if ( !mapping.TryGetValue(key, out var existing) )
            {
                existing = (baseShape, null);
            }
            else
            {
                existing.Item1 = baseShape;
            }

            mapping[key] = existing;
        }

        // New shapes merge into the same keys; keys seen only here get a null base shape.
        foreach (var kv in newDict)
        {
            kv.Deconstruct(out var key, out var newShape);

            if ( !mapping.TryGetValue(key, out var existing) )
            {
                existing = (null, newShape);
            }
            else
            {
                existing.Item2 = newShape;
            }

            mapping[key] = existing;
        }

        return mapping;
    }

    static
        Dictionary<string, (RenderShape oldShape, RenderShape newShape)>
        CreateShapeMappingsLegacy(
        List<RenderShape> baseShapes,
        List<RenderShape> newShapes)
    {
        // Each shape's copy-source origin keys are collected; two shapes pair when these key sets
        // overlap.
        var baseShapeCopyKeys = baseShapes.ToDictionary(
            s => s,
            DiagramComparisonExtensions.GetCopySourceOriginKeys);

        var newShapeCopyKeys = newShapes.ToDictionary(
            s => s,
            DiagramComparisonExtensions.GetCopySourceOriginKeys
        );

        var combinedShapesMap = new Dictionary<string, (RenderShape oldShape, RenderShape newShape)>();
        // Greedy pairing: each base shape takes the first new shape, in sorted order, that shares
        // a key and whose OriginKey is not yet a map key, and every key of both sets points to
        // that pair.
        foreach (var baseShape in baseShapeCopyKeys)
        {
            var addingShape = false;
            foreach (var newShape in newShapeCopyKeys)
            {
                if ( combinedShapesMap.ContainsKey(newShape.Key.OriginKey) )
                {
                    continue;
                }

                if ( baseShape.Value.Intersect(newShape.Value).IsEmpty() )
                {
                    continue;
                }

                foreach (var shape in baseShape.Value.Union(newShape.Value))
                {
                    combinedShapesMap[shape] = (baseShape.Key, newShape.Key);
                }

                addingShape = true;
                break;
            }

            // A base shape with no partner maps its keys to (base, null); Apply later copies it as
            // removed.
            if ( !addingShape )
            {
                foreach (var shape in baseShape.Value)
                {
                    combinedShapesMap[shape] = (baseShape.Key, null);
                }
            }
        }

        // New shapes whose OriginKey is still absent are recorded as added.
        foreach (var newShape in newShapeCopyKeys)
        {
            if ( !combinedShapesMap.ContainsKey(newShape.Key.OriginKey) )
            {
                foreach (var shape in newShape.Value)
                {
                    combinedShapesMap[shape] = (null, newShape.Key);
                }
            }
        }

        return combinedShapesMap;
    }

    /// <summary>
    /// Tries the base-shape-key attribute (or OriginKey when it is absent), then OriginKey, and
    /// returns the new-side shape; returns null when neither key is found.
    /// </summary>
    static IShape FindNewShapeInMap(
        IShape shape,
        Dictionary<string, (RenderShape baseShape, RenderShape newShape)>
            combinedShapesMap)
    {
        var key = shape.GetAttributeValue<string>(
            BASE_SHAPE_KEY_ATTRIBUTE_TYPE) ?? shape.OriginKey;
        if ( combinedShapesMap.TryGetValue(key, out var result) )
        {
            return result.newShape;
        }

        if ( combinedShapesMap.TryGetValue(
                shape.OriginKey,
                out result) )
        {
            return result.newShape;
        }

        return null;
    }

    /// <summary>
    /// Depth-first search from node to node: a shape's targets are its outgoing connectors, and
    /// their targets are the next nodes. Returns the nodes from source to target, or an empty
    /// sequence; for example, A→c1→B→c2→C gives [A,B,C] for GetPath(A,C).
    /// </summary>
    static IEnumerable<IShape> GetPath(
        IShape sourceShape,
        IShape targetShape,
        Func<IShape, bool> shapePredicate = null,
        HashSet<IShape> visitedShapes = null)
    {
        // A connector as an endpoint yields no path.
        if ( sourceShape.Item.Kind == ItemKind.CXN
          || targetShape.Item.Kind == ItemKind.CXN )
        {
            return [];
        }

        // One visited set is shared by all recursive calls, so a node is searched once even if
        // reached through another branch, which stops cycles.
        visitedShapes ??= [];

        if ( visitedShapes.Contains(sourceShape) )
        {
            return [];
        }

        visitedShapes.Add(sourceShape);

        var shapesOnPath = new List<IShape> { sourceShape };

        if ( sourceShape.Equals(targetShape) )
        {
            return shapesOnPath;
        }

        // The predicate filters connectors here and the reached nodes in the loop below.
        var connectedShapes = sourceShape.GetTargetShapes()
            .Where(x => shapePredicate == null || shapePredicate(x))
            .SelectMany(x => x.GetTargetShapes());

        if ( connectedShapes.IsEmpty() )
        {
            return [];
        }

        foreach (var connectedShape in connectedShapes)
        {
            if ( shapePredicate != null && !shapePredicate(connectedShape) )
            {
                continue;
            }

            // The first non-empty sub-path wins, with the current source placed in front of it.
            var path = GetPath(connectedShape, targetShape, shapePredicate, visitedShapes);
            if ( path.IsNotEmpty() )
            {
                shapesOnPath.AddRange(path);
                return shapesOnPath;
            }
        }

        return [];
    }

    /// <summary>
    /// Compares each attribute of the new entity, keyed by type and culture LCID, with the base
    /// entity's attribute under the same key, and returns true as soon as one is missing from the
    /// base or has an unequal value.
    /// </summary>
    static bool HasAttributeChanges(
        ContextToken token,
        ProxyBase baseProxy,
        ProxyBase proxy)
    {
        var baseEntity = baseProxy.PrimaryEntity;
        var entity = proxy.PrimaryEntity;
        var existingBaseAttributes = baseEntity
            .GetAttributes()
            .ToDictionary(x => new Tuple<string, int>(x.Type, x.Culture.LCID));

        var existingAttributes =
            entity.GetAttributes().ToDictionary(x => new Tuple<string, int>(
                                                    x.Type,
                                                    x.Culture.LCID));
        foreach (var attribute in existingAttributes)
        {
            if ( attribute.Key.Item1.StartsWith("application/") )
            {
                // Skip system attributes
                continue;
            }

            var attributeTypeRef =
                MethodHelper.GetAttributeTypeRef(token.Context.Method,
                    entity, attribute.Key.Item1);
            // Attributes with a value generator or value provider are not compared.
            if ( attributeTypeRef?.ValueGenerator is not null
              || attributeTypeRef?.ValueProviderDefinition is not null )
            {
                continue;
            }

            if ( !existingBaseAttributes.TryGetValue(attribute.Key,
                     out var baseAttribute) )
            {
                return true;
            }

            if ( !attribute.Value.Value.Equals(baseAttribute.Value) )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For each shape, builds a set of (relation type, connecting shape type, origin key of the
    /// related item's element container or else of the item) over connections that are not
    /// structure connections, and returns true when the sets differ.
    /// </summary>
    static bool HasConnectedItemsChanges(
        ContextToken token,
        IShape baseShape,
        IShape newShape)
    {
        var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
        var baseConnectedShapes = ShapeUtility.GetViaShapesConnectedItemTuples(
                baseShape,
                null,
                s => !s.IsStructureConnection(token.Context.Method))
            .Select(
                x =>
                {
                    var (relationType, _, relatedItem) = x;
                    return (relationType, x.Item2.Type,
                        (releaseBehaviour.GetElementContainer(relatedItem)
                         ?? (IEntity)relatedItem)?.OriginKey);
                })
            .ToHashSet();

        var connectedShapes = ShapeUtility.GetViaShapesConnectedItemTuples(
                newShape,
                null,
                s => !s.IsStructureConnection(token.Context.Method))
            .Select(
                x =>
                {
                    var (relationType, _, relatedItem) = x;
                    return (relationType, x.Item2.Type,
                        (releaseBehaviour.GetElementContainer(relatedItem)
                         ?? (IEntity)relatedItem)?.OriginKey);
                })
            .ToHashSet();

        // Equal counts plus every new tuple being in the base set means the two sets are equal.
        if ( connectedShapes.Count != baseConnectedShapes.Count )
        {
            return true;
        }

        if ( connectedShapes.Any(x => !baseConnectedShapes.Contains(x)) )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes the cached flag as false on an attribute change, otherwise false on a connection
    /// change, otherwise true; connection sets are built only when attributes match, and they are
    /// read from the OriginalShape of both shapes.
    /// </summary>
    static void RecalculateIsUnmodifiedCopyAttribute(ContextToken token,
        RenderShape newShape, RenderShape baseShape)
    {
        var proxy = ProxyBase.Get(token.Context, newShape.Item, newShape);
        var baseProxy = ProxyBase.Get(token.Context, baseShape.Item, baseShape);

        if ( HasAttributeChanges(token, baseProxy, proxy) )
        {
            proxy.GetMappedItem().SetAttributeValue(
                IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE, false);
            return;
        }

        if ( HasConnectedItemsChanges(
                token,
                baseShape.OriginalShape,
                newShape.OriginalShape) )
        {
            proxy.GetMappedItem().SetAttributeValue(
                IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE, false);
            return;
        }

        proxy.GetMappedItem().SetAttributeValue(
            IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture,
            true);
    }

    /// <summary>
    /// Sets the given boolean attribute on the shape and adds an image-only symbol display: centre
    /// port, left aligned, order 0, offset (-25,25), size 96×96, no font style.
    /// </summary>
    static void SetAndAddComparisonAttributeDisplay(
        RenderShape shape,
        string attributeType)
    {
        shape.SetAttributeValue(attributeType, true);
        var attributeDisplay = shape.AddAttributeDisplay(
            COMPARISON_SYMBOL_ATTRIBUTE_TYPE) as IAttributeDisplay2;
        attributeDisplay.Port = AttributeDisplayPort.Center;
        attributeDisplay.OrderNum = 0;
        attributeDisplay.Alignment = AttributeDisplayAlignment.Left;
        attributeDisplay.DisplayFlags = AttributeDisplayFlags.Image;
        attributeDisplay.FontStyleKey = null;
        attributeDisplay.Offset = new PointF(-25, 25);
        attributeDisplay.Size = new SizeF(96, 96);
    }

    public IEnumerable<IShape> Apply(
        IDiagram diagram,
        ContextToken token)
    {
        if (diagram is not RenderDiagram newRenderDiagram)
        {
            return [];
        }

        // Without a base entity no comparison is done and the shapes come back unchanged.
        if (token.Context.Behaviours.ReleaseBehaviour.GetComparisonBaseEntity(
                    newRenderDiagram,
                    token) is
            not IDiagram baseDiagram )
        {
            return newRenderDiagram.GetShapes();
        }

        // A plain base diagram is wrapped with Filter, so only structure buildings and structure
        // connections take part.
        if ( baseDiagram is not RenderDiagram baseRenderDiagram )
        {
            baseRenderDiagram = new RenderDiagram(
                baseDiagram,
                token.Context.Method,
                baseDiagram?.Type,
                token,
                null,
                Filter,
                false,
                false);
        }

        // A diagram compared with its own origin is returned unchanged.
        if ( newRenderDiagram.OriginalDiagram.OriginKey == baseDiagram.OriginKey )
        {
            return newRenderDiagram.GetShapes();
        }

        // Both lists use the same sorter settings, and this order decides which shape takes a
        // group key and which partner greedy pairing picks.
        var sortedBaseShapes = baseRenderDiagram.GetShapes()
            .OrderBy(x => (IShape)x,
                new DiagramShapesSorter(
                    baseRenderDiagram,
                    true,
                    false))
            .ToList();

        var sortedNewShapes = newRenderDiagram.GetShapes()
            .OrderBy(x => (IShape)x,
                new DiagramShapesSorter(
                    newRenderDiagram,
                    true,
                    false))
            .ToList();

        var combinedShapesMap = CreateShapeMapping(
            sortedBaseShapes,
            sortedNewShapes);

        foreach (var added in combinedShapesMap.Values
                     .Where(x => x.Item1 == null))
        {
            SetAndAddComparisonAttributeDisplay(added.newShape,
                "application/x-attribute.comparison-view-added");
        }

        // Non-connector pairs get the flag computed once and stored on the item; a false flag
        // marks the new shape modified.
        foreach (var mapping in combinedShapesMap.Values)
        {
            var (baseShape, newShape) = mapping;
            if (baseShape is not { } renderBaseShape ||
                newShape is not { } renderNewShape)
            {
                continue;
            }

            if ( renderBaseShape.Item.Kind == ItemKind.CXN )
            {
                continue;
            }

            if ( renderNewShape.Item.GetAttributeValue<bool?>(
                    IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE) == null )
            {
                RecalculateIsUnmodifiedCopyAttribute(
                    token,
                    renderNewShape,
                    renderBaseShape);
            }

            var isUnmodifiedCopy = renderNewShape.Item.GetAttributeValue<bool?>(
                IS_UNMODIFIED_COPY_ATTRIBUTE_TYPE);
            if (isUnmodifiedCopy is false)
            {
                SetAndAddComparisonAttributeDisplay(renderNewShape,
                    "application/x-attribute.comparison-view-modified");
                continue;
            }
        }

        var copiedShapes = new List<(RenderShape oldShape, RenderShape newShape)>();
        // Base-only entries are grouped by base shape because one shape can sit under several
        // keys. Each is copied once into the new diagram, marked removed, and all its keys plus
        // both origin keys are pointed to the copy; ToList takes a snapshot because the map is
        // written inside the loop.
        foreach (var removed in combinedShapesMap.Where(x => x.Value.Item2 == null).GroupBy(x => x.Value.Item1).ToList())
        {
            var baseShape = removed.Key;
            var newShape = newRenderDiagram.GetOrCreateRenderShape(baseShape);
            SetAndAddComparisonAttributeDisplay(newShape, "application/x-attribute.comparison-view-removed");
            foreach (var key in removed)
            {
                combinedShapesMap[key.Key] = (baseShape, newShape);
            }
            combinedShapesMap[newShape.OriginKey] = (baseShape, newShape);
            combinedShapesMap[baseShape.OriginKey] = (baseShape, newShape);
            copiedShapes.Add((baseShape, newShape));
        }
        // Must run before healing so that neighbour lookups succeed by any key.
        CompleteShapeMapWithAllRelevantKeys(combinedShapesMap);

        CompleteAndHealPathes(newRenderDiagram, sortedNewShapes, combinedShapesMap, copiedShapes);

        return newRenderDiagram.GetShapes();
    }

    /// <summary>
    /// Keeps structure buildings and structure connections, judged by the Method of the context
    /// given to the constructor.
    /// </summary>
    public bool Filter(IShape shape)
    {
        return shape.IsStructureBuilding(_context.Method) || shape.IsStructureConnection(_context.Method);
    }

    /// <summary>
    /// Returns null for every diagram.
    /// </summary>
    public string GetHash(IDiagram diagram, ContextToken token)
    {
        return null;
    }
}
