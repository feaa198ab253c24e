/*
 * Renumbers the z-order of a diagram's shapes by their position. Run takes every shape whose item
 * is not a connection, sorts the shapes with the nested comparer, and assigns ZIndex 1, 2, 3 and
 * so on in that order. It returns false for non-diagrams and for diagrams without such shapes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class SetZIndexesForDiagramShapesPosition : CustomEntityOperationBase
    {
        private readonly bool _optimizeHorizontal;
        private readonly bool _optimizeVertical;

        public SetZIndexesForDiagramShapesPosition(AmlOperationSetting operationSetting)
        {
            // The settings object is read without a null check, so it must be supplied.
            _optimizeVertical = operationSetting.GetValueBool("OptimizeForVertical");
            _optimizeHorizontal = operationSetting.GetValueBool("OptimizeForHorizontal");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IDiagram diagram))
            {
                return false;
            }

            var shapes = diagram.GetShapes().Where(s => s.Item.Kind != ItemKind.CXN);

            var sorter = new DiagramShapesPositionSorter(_optimizeVertical, _optimizeHorizontal);
            // OrderBy is a stable sort, so shapes the comparer treats as equal keep the order in
            // which GetShapes returned them.
            var orderedShapes = shapes.OrderBy(s => s, sorter);

            var zindex = 0;

            foreach (var shape in orderedShapes)
            {
                shape.ZIndex = ++zindex;
            }

            return zindex > 0;
        }

        private class DiagramShapesPositionSorter : IComparer<IShape>
        {
            private readonly bool _optimizeHorizontal;
            private readonly bool _optimizeVertical;

            public DiagramShapesPositionSorter(bool optimizeVertical, bool optimizeHorizontal)
            {
                _optimizeVertical = optimizeVertical;
                _optimizeHorizontal = optimizeHorizontal;
            }

            /// <summary>
            /// A shape positioned exactly at the origin is treated as unplaced and given a far-away
            /// centre, so it sorts after placed shapes. Otherwise, a shape at (10, 20) that is 40
            /// wide and 10 high has its centre at (30, 25).
            /// </summary>
            private static PointF GetCenter(IShape shape)
            {
                if (shape == null)
                {
                    return PointF.Empty;
                }

                if (shape.Position == PointF.Empty)
                {
                    return new PointF(int.MaxValue, int.MaxValue);
                }

                return new PointF(shape.Position.X + shape.Size.Width / 2f, shape.Position.Y + shape.Size.Height / 2f);
            }

            public int Compare(IShape left, IShape right)
            {
                var leftCenter = GetCenter(left);
                var rightCenter = GetCenter(right);

                var delta = 0f;

                // Vertical takes priority when both flags are set: shapes are sorted by X, then by
                // Y, so they are numbered column by column.
                if (_optimizeVertical)
                {
                    delta = leftCenter.X - rightCenter.X;

                    if (delta == 0f)
                    {
                        delta = leftCenter.Y - rightCenter.Y;
                    }
                }
                else if (_optimizeHorizontal)
                {
                    // Horizontal mode sorts by Y, then by X, so shapes are numbered row by row.
                    delta = leftCenter.Y - rightCenter.Y;

                    if (delta == 0f)
                    {
                        delta = leftCenter.X - rightCenter.X;
                    }
                }
                else
                {
                    // With neither flag, shapes are ordered by the squared distance of their
                    // centre from the origin. A centre at (30, 25) gives 1525 and comes before
                    // (10, 40), which gives 1700.
                    delta = leftCenter.X * leftCenter.X + leftCenter.Y * leftCenter.Y -
                            (rightCenter.X * rightCenter.X + rightCenter.Y * rightCenter.Y);
                }

                // Only the sign matters, so a float difference of any size maps to -1, 0 or 1.
                return System.Math.Sign(delta);
            }
        }
    }
}
