/*
 * Cleans up shapes in a storage that do not build structure. A shape with no source and no target
 * shapes is deleted. A corona shape linked to several shapes is split so that each extra link goes
 * to a new shape with the same type and item on the same diagram. Run passes every shape to
 * Perform, which returns true if anything was deleted or created.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Method = Evvitor.Base.Framework.Method.IMethod;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    class RemoveUnconnectedCoronaShapes : FrameworkServices.Configuration.StorageConverter.CustomStorageOperationBase
    {
        public override bool Run(IStorage context, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var shapes = context.FindEntities<IShape>();
            return Perform(context, shapes);
        }

        private bool Perform(IStorage storage, IEnumerable<IShape> shapes)
        {
            var changed = false;
            var method = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);
            foreach (var shape in shapes)
            {
                if (shape.IsStructureBuilding(out _))
                    continue;

                if (shape.GetSourceShapes().IsEmpty() && shape.GetTargetShapes().IsEmpty())
                {
                    changed = true;
                    storage.Delete(shape.PrimaryKey);
                    continue;
                }

                // Only corona objects are split. Other linked shapes stay as they are.
                if (!shape.IsCoronaObject(null))
                    continue;

                var targetShapes = shape.GetTargetShapes().ToList();
                var sourceShapes = shape.GetSourceShapes().ToList();

                // Starting at 1 leaves one link on the original shape. With targets [t0, t1] and
                // sources [s0, s1], t1, s0 and s1 are moved to new shapes while t0 stays. With no
                // targets, s0 stays and the rest move.
                int i = 1;
                for (; i < targetShapes.Count; i++)
                {
                    var newShape = MethodHelper.CreateNewShape(method, storage, MethodHelper.GetShapeType(method, shape), shape.Diagram, 0, shape.Item);
                    newShape.IsActive = newShape.IsVisible = true;
                    targetShapes[i].RemoveSourceShape(shape);
                    targetShapes[i].AddSourceShape(newShape);
                    changed = true;
                }

                // This loop goes on from the index the target loop reached, and subtracting the
                // target count maps it back to a source index.
                for (; i < sourceShapes.Count + targetShapes.Count; i++)
                {
                    var newShape = MethodHelper.CreateNewShape(method, storage, MethodHelper.GetShapeType(method, shape), shape.Diagram, 0, shape.Item);
                    newShape.IsActive = newShape.IsVisible = true;
                    sourceShapes[i - targetShapes.Count].RemoveTargetShape(shape);
                    sourceShapes[i - targetShapes.Count].AddTargetShape(newShape);
                    changed = true;
                }
            }

            return changed;
        }
    }
}
