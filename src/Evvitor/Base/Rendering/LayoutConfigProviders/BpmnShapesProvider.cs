/*
 * Switches shapes on process diagrams to BPMN variants of their types. Apply first takes the
 * shapes from the swimlane base provider and keeps only the RenderShape ones. For each object or
 * connection whose type has no "_BPMN" suffix, it checks whether the method defines an entity type
 * with that suffix. If it does, it renames the shape's type and lets the method rebuild the shape
 * from it. Being an iterator, nothing here or in the base runs until the result is enumerated.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using static Evvitor.RuleSetHelper;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class BpmnShapesProvider : SwimlaneShapesProvider
    {
        public override IEnumerable<IShape> Apply(IDiagram diagram, ContextToken token)
        {
            if (!(diagram is object))
                yield break;

            if (token == null)
                yield break;

            // For any other diagram type, and for a null diagram or token, the sequence is empty
            // and base.Apply is never called.
            if (diagram.Type != "MTX_SUB_PROCESS" && diagram.Type != "MTX_MAIN_PROCESS")
                yield break;

            foreach (RenderShape shape in base.Apply(diagram, token).OfType<RenderShape>())
            {
                if (shape.Item?.Kind == ItemKind.OBJ ||
                    shape.Item?.Kind == ItemKind.CXN)
                {
                    // A null Type gives null rather than false, so shapes without a type are
                    // passed through unchanged.
                    if (shape.Type?.EndsWith("_BPMN") == false)
                    {
                        string typeName = shape.Type + "_BPMN";
                        // Only rename when the target exists, e.g. "X" becomes "X_BPMN" only if
                        // the method knows "X_BPMN"; otherwise the shape keeps its type.
                        if (token.Context.Method.TryFindEntityType(typeName, out IEntityType entityType))
                        {
                            // The type must be updated before SetShapeFromShapeType, which reads
                            // it from the shape.
                            shape.Type = shape.Type + "_BPMN";
                            token.Context.Method.SetShapeFromShapeType(shape);
                        }
                    }
                }

                yield return shape;
            }
        }
    }
}
