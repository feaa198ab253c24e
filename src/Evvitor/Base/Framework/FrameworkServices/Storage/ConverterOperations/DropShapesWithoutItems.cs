/*
 * Deletes every shape that has no item, together with connected shapes chosen by what that shape
 * is linked to. Run gathers all candidates in one dictionary keyed by primary key and deletes them
 * in a single call. It then runs RemoveUnconnectedCoronaShapes on the same storage and reports
 * whether anything was collected.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations {
    public class DropShapesWithoutItems : CustomStorageOperationBase {
        private OperationSetting _settings;

        public DropShapesWithoutItems(OperationSetting settings) {
            this._settings = settings;
        }

        public override bool Run(IStorage context, ConverterOptions options) {
            // Keyed by primary key, so a shape reached from several itemless shapes is collected
            // only once.
            var shapesToSave = new Dictionary<IPrimaryKey, IEntity>();

            var allShapes = context.GetAllShapes()
                .OfType<IShape>()
                .ToList();

            foreach (var shape in allShapes) {
                if (shape.Item == null) {
                    var connectedTargetShapes = shape.GetTargetShapes()
                        .Union(shape.GetSourceShapes())
                        .Distinct()
                        .ToList();

                    // If any neighbour carries an item other than CXN, only neighbours that have
                    // items and are corona shapes are taken; otherwise every neighbour is taken,
                    // along with its own corona shapes. Example: neighbours A with a CXN item and
                    // B with no item make this false, so both A and B are deleted.
                    if (connectedTargetShapes.Any((s) => s.Item != null && s.Item.Kind != ItemKind.CXN)) {
                        foreach (var s in connectedTargetShapes) {
                            if (s.Item != null && s.IsCoronaShape() && !shapesToSave.ContainsKey(s.PrimaryKey)) {
                                shapesToSave[s.PrimaryKey] = s;
                            }
                        }
                    } else {
                        // Get the connected shapes and their corona shapes
                        foreach (IShape s in connectedTargetShapes) {
                            // A neighbour that is already collected is skipped entirely, so its
                            // corona shapes are not gathered a second time.
                            if (!shapesToSave.ContainsKey(s.PrimaryKey)) {
                                shapesToSave[s.PrimaryKey] = s;

                                var connectedCoronaShapesFromLostShape = s.GetTargetShapes()
                                    .Union(s.GetSourceShapes())
                                    .Distinct()
                                    .Where(c => c.IsCoronaShape())
                                    .ToList();
                                foreach (var coronaShape in connectedCoronaShapesFromLostShape) {
                                    if (!shapesToSave.ContainsKey(coronaShape.PrimaryKey)) {
                                        shapesToSave[coronaShape.PrimaryKey] = coronaShape;
                                    }
                                }
                            }
                        }
                    }

                    // The itemless shape itself is collected in either branch.
                    if (!shapesToSave.ContainsKey(shape.PrimaryKey)) {
                        shapesToSave[shape.PrimaryKey] = shape;
                    }
                }
            }

            // Deleting only after the loop means each shape's connections are read before any
            // shape is removed.
            context.Delete(shapesToSave.Values);

            // reuse remove unconnected corona shapes to remove possible also unconnected corona shapes
            var removeUnconnectedCoronaShapesOperation = new RemoveUnconnectedCoronaShapes();
            // Called only after the delete, on the same storage and options.
            removeUnconnectedCoronaShapesOperation.Run(context, options);

            // True when at least one shape was collected; the follow-up operation's own result is
            // ignored.
            return shapesToSave.IsNotEmpty();
        }
    }
}
