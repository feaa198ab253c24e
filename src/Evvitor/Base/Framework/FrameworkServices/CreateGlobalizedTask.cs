/*
 * Turns a selected function shape into a globalized task by running a named converter, taken from
 * the shape's storage, on that shape. CanExecute admits only non-viewer users whose selection key
 * loads a shape on a writable diagram with a function-type shape reference. Execute reloads the
 * shape, looks up the converter, and reports each failure as a warning with a message.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Converts the selected function shape into a globalized task.
    /// </summary>
    public class CreateGlobalizedTask : IViewContentAction
    {
        /// <summary>
        /// Name under which the converter object is looked up in the shape's storage.
        /// </summary>
        private static string CONVERTER_NAME = "GlobalizeTask";

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null || selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            // A null selection is rejected by the check above, so the selection can be used
            // safely from here on.
            if (string.IsNullOrEmpty(selection.SelectionKey)) return false;
            // The selection key is treated as an origin key, so the shape is loaded by origin key.
            var shape = selection.Token.Context.Storage.LoadByOriginKey<IShape>(selection.SelectionKey);
            if (shape == null) return false;

            ReleaseCycleBehaviourBase relBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            var method = selection.Token.Context.Method;

            // Both conditions must hold, and a shape whose reference resolves to any other type is
            // rejected.
            return !shape.Diagram.IsReadOnly() && method.GetDiagramShapeReference(shape).Type == ShapeRefType.Function;
        }

        /// <summary>
        /// Repeats the key and shape lookups but relies on CanExecute for the role, read-only and
        /// function-type checks.
        /// </summary>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            OperationDataResult<ViewContentActionResult> result = new OperationDataResult<ViewContentActionResult>();
            if (string.IsNullOrEmpty(selection.SelectionKey))
            {
                result.SetType(OperationResultType.Warning);
                result.AppendFormat("The selection key was null");
                return result;
            }
            var shape = selection.Token.Context.Storage.LoadByOriginKey<IShape>(selection.SelectionKey);
            if (shape == null)
            {
                result.SetType(OperationResultType.Warning);
                result.AppendFormat("No shape selected");
                return result;
            }
            var converter = shape.Storage.GetObject<Converter>(CONVERTER_NAME);
            if (converter == null)
            {
                result.SetType(OperationResultType.Warning);
                result.AppendFormat("Converter is missing");
                return result;
            }

            // The converter gets a one-element sequence holding just this shape. On success, the
            // selection itself goes in the affected-selections position of the result.
            if (converter.Run(shape.YieldThis<IEntity>()))
            {
                result.SetType(OperationResultType.Success);
                result.SetData(new ViewContentActionResult(null, selection.YieldThis()));
                return result;
            }

           // A false return from Run is reported as a warning, not an error, like the other
           // failures in this method.
           result.SetType(OperationResultType.Warning);
           result.AppendFormat("Converter not successful");
           return result;
        }
    }
}
