/*
 * Adds a start event before and an end event after each structure building in a diagram that has
 * no structure building two hops upstream or downstream, respectively. Shape types come from the
 * operation settings or, for any left empty, from the first suitable start or end shape in the
 * method's item-type mappings for the diagram's type. Run resolves the types, walks the buildings,
 * creates shapes through the method and connects them. Types found by the lookup stay in the
 * fields and are reused by later runs.
 */
using System;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// This conversion operation will detect structure buildings that have no outgoing or incoming connections. For those
    /// it will create the default start and end event structures (if settings were provided, the types that should be used
    /// can be adjusted).
    /// </summary>
    public class CreateStartAndEndEventOperation : CustomEntityOperationBase
    {
        #region fields
        private string _endShapeType;
        private string _startShapeType;
        #endregion fields

        #region constructors
        /// <summary>
        /// A null settings object or a missing key leaves the type null, so Run falls back to the
        /// lookup.
        /// </summary>
        public CreateStartAndEndEventOperation(AmlOperationSetting settings)
        {
            if (settings != null)
            {
                KeyValueSetting setting;
                _startShapeType = settings.TryGetValue("StartShapeType", out setting) ? setting.Value : null;
                _endShapeType = settings.TryGetValue("EndShapeType", out setting) ? setting.Value : null;
            }
        }
        #endregion constructors

        #region methods
        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IDiagram diagram))
            {
                return false;
            }

            if (!diagram.GetShapes().Any(x => x.IsStructureBuilding()))
            {
                return false;
            }

            var storage = diagram.Storage;
            var method = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);

            // The lookup runs when either type did not come from the settings and fills only the
            // missing one.
            if (string.IsNullOrEmpty(_endShapeType) || string.IsNullOrEmpty(_startShapeType))
            {
                TryFindStartAndEndShapeType(method, diagram);
            }

            // If the lookup still leaves either type empty, nothing is created and the run reports
            // no change.
            if (string.IsNullOrEmpty(_endShapeType) || string.IsNullOrEmpty(_startShapeType))
            {
                return false;
            }

            IShape newShape;
            var returnValue = false;
            // The list is taken before any shape is added, so only buildings present at the start
            // are visited; each may get both a start and an end event.
            foreach (var structureBuilding in diagram.GetShapes().Where(x => x.IsStructureBuilding()).ToList())
            {
                // Looks two hops back: the sources of the building's sources. For A → x → B, B
                // finds A here and gets no start event.
                var sourceShapes = structureBuilding.GetSourceShapes().SelectMany(x => x.GetSourceShapes()).Where(x => x.IsStructureBuilding());
                var targetShapes = structureBuilding.GetTargetShapes().SelectMany(x => x.GetTargetShapes()).Where(x => x.IsStructureBuilding());

                if (sourceShapes.IsEmpty())
                {
                    var startEventShape = method.CreateNewShape(storage, _startShapeType, diagram);
                    // The shape returned through newShape is not used.
                    startEventShape.Connect(structureBuilding, out newShape);
                    returnValue = true;
                }

                if (targetShapes.IsEmpty())
                {
                    var endEventShape = method.CreateNewShape(storage, _endShapeType, diagram);
                    structureBuilding.Connect(endEventShape, out newShape);
                    returnValue = true;
                }
            }

            // True when at least one event shape was created.
            return returnValue;
        }

        private void TryFindStartAndEndShapeType(IMethod method, IDiagram diagram)
        {
            // Only item types whose default kind is OBJ and which map the diagram's type are
            // searched; a later item type can fill a type an earlier one lacked.
            foreach (var itemType in method.ItemTypes)
            {
                if (!itemType.Value.DefaultKind.In(ItemKind.OBJ)
                    || !itemType.Value.DiagramMappings.TryGetValue(diagram.Type, out var diagramMapping))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(_startShapeType))
                {
                    // FirstOrDefault yields null when the mapping has no start event shape, which
                    // keeps the field empty for the next item type.
                    _startShapeType = diagramMapping.OrderedShapes.Where(s => s.Type == ShapeRefType.StartEvent).FirstOrDefault()?.Key;
                }
                if (string.IsNullOrEmpty(_endShapeType))
                {
                    _endShapeType = diagramMapping.OrderedShapes.Where(s => s.Type == ShapeRefType.EndEvent).FirstOrDefault()?.Key;
                }
                if (!string.IsNullOrEmpty(_startShapeType) && !string.IsNullOrEmpty(_endShapeType))
                {
                    // Both types are found, so the remaining item types are skipped.
                    return;
                }
            }
        }
        #endregion methods
    }
}
