using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using CS = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Converts FunctionTree (defined in Method) Attribute into a connection shape of a Method
    /// </summary>
    public class ConvertFuncTreeToProcess : CS.CustomEntityOperationBase
    {
        #region Declarations

        /// <summary>
        /// List of shape itemtypes that are allowed to take the structure building role.
        /// </summary>
        private readonly HashSet<string> _structureShapeTypes;

        #endregion

        #region Constructor - public ConvertFuncTreeToProcess(CS.AmlOperationSetting settings)

        /// <summary>
        /// With null settings _structureShapeTypes stays null and Run would throw on its first
        /// shape.
        /// </summary>
        public ConvertFuncTreeToProcess(CS.AmlOperationSetting settings)
        {
            if (settings != null)
            {
                _structureShapeTypes = settings.TryGetValue("StructureShapeTypes", out var kvs)
                    ? kvs.SplitValueToHashSet()
                    : new HashSet<string>();
            }
        }

        #endregion


        /// <summary>
        /// Converts FunctionTree into proces by
        /// adding shapes as function connection
        /// shapes to the method diagram
        /// </summary>
        /// <param name="context">conversion context - a method</param>
        /// <param name="options">conversion options</param>
        /// <returns>true if convertion was successful, false otherwise</returns>
        public override bool Run(Base.Framework.IEntity context, CS::ConverterOptions options)
        {
            // Only diagrams hold shapes to chain, so other entities are left alone.
            if (!(context is Base.Framework.IDiagram))
            {
                return false;
            }

            var diagram = (Base.Framework.IDiagram)context;
            // An empty type set accepts every shape type; connections and shapes without an item
            // are always excluded.
            var shapes = diagram.GetShapes().Where((Base.Framework.IShape s) =>
            {
                //In the Case of Function Tree, look for function shapes or just any shape with an item that is not a connection
                if (_structureShapeTypes.IsEmpty() ||
                    s.Type.In(_structureShapeTypes))
                {
                    if (s.Item != null)
                    {
                        return s.Item.Kind != Base.Framework.ItemKind.CXN;
                    }
                }
                return false;
            }).ToList();
            // With no candidate shapes nothing is deleted and no connection is made.
            if (shapes.Count == 0)
            {
                return false;
            }

            var dgms = context.Storage;

            Base.Framework.IShape tmpFuncTreeShape = null;

            // The first linked item with a shape on this diagram is taken as the function tree
            // shape.
            foreach (Base.Framework.IItem it in diagram.GetLinkedItems())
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

            //remove func. tree shape and the shapes above him (Input Shape, etc...)
            var relatedInputShapes = tmpFuncTreeShape.GetTargetShapes().Union(tmpFuncTreeShape.GetSourceShapes());
            // The tree shape is taken out of the list before deletion so no connection is attached
            // to it; its neighbours are deleted and taken out of the list as well.
            shapes.Remove(tmpFuncTreeShape);
            foreach (var s in relatedInputShapes)
            {
                shapes.Remove(s);
                if (s.Item != null)
                {
                    // The neighbour's item is deleted together with its shape, not just unlinked.
                    dgms.Delete(s.Item.PrimaryKey);
                }

                dgms.Delete(s.PrimaryKey);
            }

            dgms.Delete(tmpFuncTreeShape.PrimaryKey);

            //sort ascending by y
            shapes.Sort((Base.Framework.IShape s1, Base.Framework.IShape s2) => (int)s1.Position.Y - (int)s2.Position.Y);

            // The sort compares Y positions truncated to int, so shapes with the same whole-number
            // Y keep no defined order.
            var meth = dgms.GetFromApplicationLayerStorage<Base.Framework.Method.IMethod>(als => als.Context.Method);


            // Shapes are chained top to bottom: n shapes get n-1 connections, and a single shape
            // gets none.
            for (var i = 0; i < shapes.Count - 1; i++)
            {
                var itemType = meth.GetPossibleConnection(diagram, shapes[i], shapes[i + 1]);

                var connectionShp = meth.CreateNewConnectionShape(dgms, itemType, diagram);
                //create connection shape
                MethodHelper.ConnectShapes(connectionShp, shapes[i], shapes[i + 1]);
            }


            return true;
        }
    }
}
