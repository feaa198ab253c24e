using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using CS = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Converts FunctionTree (defined in Method) Attribute into sub tasklists.
    /// </summary>
    public class ConvertFuncTreeToTaskList : CS.CustomEntityOperationBase
    {
        #region Declarations

        /// <summary>
        /// List of shape itemtypes that are allowed to take the structure building role.
        /// </summary>
        private readonly HashSet<string> _structureShapeTypes;

        /// <summary>
        /// Contains text of the shape type to contain the sub TaskList.
        /// </summary>
        private readonly string _taskListShapeType;


        #endregion

        #region Constructor - public ConvertFuncTreeToTaskList(CS.AmlOperationSetting settings)

        /// <summary>
        /// Default Constructor.
        /// </summary>
        /// <param name="settings">Additional configuration settings.</param>
        public ConvertFuncTreeToTaskList(CS.AmlOperationSetting settings)
        {
            if (settings != null)
            {
                // With null settings _structureShapeTypes stays null and Run would throw in the
                // filter.
                _structureShapeTypes = settings.TryGetValue("StructureShapeTypes", out var kvs)
                    ? kvs.SplitValueToHashSet()
                    : new HashSet<string>();
                _taskListShapeType = settings.TryGetValue("TaskListShapeType", out kvs) ? kvs.Value : string.Empty;
            }
        }

        #endregion

        #region Method - public override bool Run(IEntity context, CS.ConverterOptions options)

        /// <summary>
        /// Converts FunctionTree to hierarchically structured tasklists storage.
        /// </summary>
        ///<param name="context">conversion context - a tasklist</param>
        ///<param name="options">conversion options</param>
        /// <returns>true if convertion was successful, false otherwise</returns>
        public override bool Run(IEntity context, CS.ConverterOptions options)
        {
            if (!(context is IDiagram))
            {
                return false;
            }

            var diagram = (IDiagram)context;
            var shapes = diagram.GetShapes().Where(s =>
            {
                //In the Case of Function Tree, look for function shapes or just any shape with an item that is not a connection
                if (_structureShapeTypes.IsEmpty() || s.Type.In(_structureShapeTypes))
                {
                    if (s.Item != null)
                    {
                        return s.Item.Kind != ItemKind.CXN;
                    }
                }

                return false;
            }).ToList();

            if (shapes.Count == 0)
            {
                return false;
            }

            var dgms = context.Storage;

            IShape tmpFuncTreeShape = null;

            // The first linked item with a shape on this diagram is treated as the function tree
            // root.
            foreach (var it in diagram.GetLinkedItems())
            {
                tmpFuncTreeShape = diagram.GetShapesOf(it).FirstOrDefault();
                if (tmpFuncTreeShape != null)
                {
                    break;
                }
            }

            if (tmpFuncTreeShape == null)
            {
                return false;
            }

            //remove func. tree shape and its input shapes (Input Shape, etc...)
            var relatedInputShapes = tmpFuncTreeShape.GetTargetShapes().Union(tmpFuncTreeShape.GetSourceShapes());
            // Removed from the list before deletion so no sub task list is built for the deleted
            // shape.
            shapes.Remove(tmpFuncTreeShape);
            foreach (var s in relatedInputShapes)
            {
                if (s.Item != null)
                {
                    dgms.Delete(s.Item.PrimaryKey);
                }

                shapes.Remove(s);
                dgms.Delete(s.PrimaryKey);
            }

            dgms.Delete(tmpFuncTreeShape.PrimaryKey);

            //sort ascending by y
            shapes.Sort((s1, s2) => (int)s1.Position.Y - (int)s2.Position.Y);
            
            //create sub task list; iterate through task shapes
            for (var i = 0; i < shapes.Count; i++)
            {
                var funcTreeShp = shapes[i];
                // ZIndex follows the Y order, starting at 1.
                funcTreeShp.ZIndex = i + 1;
                var sourceShps = funcTreeShp.GetSourceShapes();

                // Only top-level shapes, having targets but no sources, start a sub task list;
                // nested ones are handled by recursion.
                if (funcTreeShp.GetTargetShapes().IsNotEmpty() && sourceShps.IsEmpty())
                {
                    this.CreateSubTaskList(funcTreeShp, diagram);
                }
            }

            return true;
        }
        #endregion

        #region Method - private bool CreateSubTaskList(IShape funcTreeShape, IDiagram funcTreeDgm)

        /// <summary>
        /// Creates Sub Tasklist (sub diagram) for the function tree shape
        /// </summary>
        /// <param name="funcTreeShape">A function tree shape</param>
        /// <param name="funcTreeDgm">A diagram in the context of <paramref name="funcTreeShape"/>.</param>
        /// <returns>true if convertion was successful, false otherwise</returns>
        private bool CreateSubTaskList(IShape funcTreeShape, IDiagram funcTreeDgm)
        {
            var returnVal = false;

            var dgms = funcTreeDgm.Storage;
            // The sub diagram gets the parent's diagram type so nested task lists share its kind.
            var subDiag = dgms.CreateTransientDiagram();
            subDiag.Type = funcTreeDgm.Type;

            // The diagram is stored before attributes are copied and shapes are moved into it.
            dgms.StoreWithDependencies(subDiag);

            try
            {
                // Only attributes the sub diagram accepts are copied; a failure is logged and the
                // rest of the copy is skipped, but the diagram is still linked.
                foreach (var attribute in funcTreeShape.Item.GetAttributes())
                {
                    if (subDiag.IsAttributePossible(attribute.Type, attribute.Culture))
                    {
                        subDiag.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                    }
                }

            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
            }

            funcTreeShape.Item.AddLinkedDiagram(subDiag);
            // The shape is retyped to the task-list shape type, which is empty when not
            // configured.
            funcTreeShape.Type = _taskListShapeType;

            //remove shapes related to function tree shape (input shape, output shape, concepts shapes)
            foreach (var sh in funcTreeShape.GetTargetShapes())
            {
                // Each direct target is an intermediate shape; its first target is the child task,
                // and any further targets are neither moved nor deleted.
                var childShape = sh.GetTargetShapes().FirstOrDefault();
                dgms.Delete(sh.PrimaryKey);

                if (childShape != null)
                {
                    if (childShape.GetTargetShapes().IsNotEmpty())
                    {
                        // Children with their own targets get a nested sub task list before they
                        // are moved into this one.
                        returnVal = this.CreateSubTaskList(childShape, subDiag);
                    }

                    // The child is moved after its own recursion, so its sub diagram is built
                    // while it still sits in the parent diagram.
                    childShape.Diagram = subDiag;
                }
            }
            // subDiag is never null here, so the method always returns true and the recursive
            // results are overwritten.
            if (subDiag != null)
            {
                returnVal = true;
            }

            return returnVal;
        }

        #endregion

    }
}
