/*
 * Adds hidden link shapes to an entity-relationship diagram so that entities and attributes become
 * connected. Apply works on a RenderDiagram, creating one around the input when needed, and passes
 * each existing shape once to two helpers. CreateAttributeConnections makes new shapes for both
 * items of each tuple, while CreateEntityConnections makes one only for the link item and reuses
 * the shape already present at the far end. In both helpers, the relation type decides which way
 * the source and target links run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class ErdShapesProvider : ShapesProvider
    {
        private static void CreateAttributeConnections(IDiagram diagram, ContextToken token, RenderDiagram renderDiagram, IShape shape)
        {
            // Each tuple gives a relation type, the item that becomes the link shape, and the item
            // at the far end; the two name sets narrow which connections are returned.
            var tuples
                = shape.Item.GetConnectedItemTuples(new HashSet<string>
                    {
                        "OTX_DATA_ATTRIBUTE_PHYSICAL",
                        "OTX_DATA_ATTRIBUTE_LOGICAL"
                    }, new HashSet<string>
                    {
                        "CTX_ENTITY_HAS_PRIMARY_KEY",
                        "CTX_ENTITY_HAS_FOREIGN_KEY",
                        "CTX_ENTITY_IS_DESCRIBED_BY"
                    });

            foreach (var (type, item, item2) in tuples)
            {
                var shapeType = token.Context.Method.GetShapeType(diagram.Type, item.Type);

                // The tuple is skipped if either item lacks a shape type for this diagram's type,
                // so no half-built link is created.
                if (shapeType == null)
                {
                    continue;
                }

                var shapeType2 = token.Context.Method.GetShapeType(diagram.Type, item2.Type);

                if (shapeType2 == null)
                {
                    continue;
                }

                var newShape = token.Context.Method.CreateNewShape(renderDiagram.Storage, shapeType, renderDiagram, 0, item);
                newShape.IsVisible = false;


                var newShape2 = token.Context.Method.CreateNewShape(renderDiagram.Storage, shapeType2, renderDiagram, 0, item2);
                newShape2.IsVisible = false;

                // Predecessor runs the link from the far shape through the new link shape into the
                // current shape, and Successor runs it from the current shape out to the far one.
                if (type == RelationTypes.Predecessor)
                {
                    newShape.AddTargetShape(shape);
                    newShape.AddSourceShape(newShape2);
                }

                if (type == RelationTypes.Successor)
                {
                    newShape.AddTargetShape(newShape2);
                    newShape.AddSourceShape(shape);
                }
            }
        }

        private static void CreateEntityConnections(IDiagram diagram, ContextToken token, RenderDiagram renderDiagram, ILookup<IItem, RenderShape> itemShapes, IShape shape)
        {
            // The Where keeps only tuples whose far item already has a shape in this diagram, so
            // each link joins two shapes that already exist.
            var tuples = shape.Item
                .GetConnectedItemTuples(new HashSet<string>
                {
                    shape.Item.Type
                }, new HashSet<string>
                {
                    "CTX_ENTITY_HAS_FOREIGN_KEY",
                    "CTX_ENTITY_HAS_PRIMARY_KEY",
                    "CTX_ENTITY_IS_DESCRIBED_BY",
                    "CTX_ENTITY_RELATION_0_TO_1",
                    "CTX_ENTITY_RELATION_0_TO_N",
                    "CTX_ENTITY_RELATION_1_TO_1",
                    "CTX_ENTITY_RELATION_1_TO_N",
                    "CTX_ENTITY_RELATION_IS_SUPERTYPE_OF",
                    "CTX_ENTITY_RELATION_M_TO_N"
                }).Where(t => itemShapes.Contains(t.Item3));

            foreach (var (type, item, item2) in tuples)
            {
                var shapeType = token.Context.Method.GetShapeType(diagram.Type, item.Type);

                if (shapeType == null)
                {
                    continue;
                }

                // When several shapes show the same item, the first one in the lookup becomes the
                // link end.
                var shape2 = itemShapes[item2].FirstOrDefault();

                if (shape2 == null)
                {
                    continue;
                }

                // Unlike attribute links, only the link item gets a new hidden shape here.
                var newShape = token.Context.Method.CreateNewShape(renderDiagram.Storage, shapeType, renderDiagram, 0, item);
                newShape.IsVisible = false;

                if (type == RelationTypes.Predecessor)
                {
                    newShape.AddTargetShape(shape);
                    newShape.AddSourceShape(shape2);
                }

                if (type == RelationTypes.Successor)
                {
                    newShape.AddTargetShape(shape2);
                    newShape.AddSourceShape(shape);
                }
            }
        }

        #region Public methods

        public override IEnumerable<IShape> Apply(IDiagram diagram, ContextToken token)
        {
            // A diagram that is not already a RenderDiagram is wrapped in a new one built with
            // this provider's Filter.
            if (!(diagram is RenderDiagram renderDiagram))
            {
                renderDiagram = new RenderDiagram(diagram, token.Context.Method, diagram.Type, token, null, Filter, true, false);
            }

            // The shapes are listed once before the loop, so only shapes that existed before it
            // starts are walked, and this list also builds the item lookup.
            var shapes = renderDiagram.GetShapes().ToList();
            var itemShapes = shapes.ToLookup(s => s.Item);

            foreach (var shape in shapes)
            {
                CreateAttributeConnections(diagram, token, renderDiagram, shape);
                CreateEntityConnections(diagram, token, renderDiagram, itemShapes, shape);
            }

            // Reading the shapes again, rather than returning the earlier list, lets the result
            // include shapes the helpers added to renderDiagram.
            return renderDiagram.GetShapes();
        }

        #endregion
    }
}
