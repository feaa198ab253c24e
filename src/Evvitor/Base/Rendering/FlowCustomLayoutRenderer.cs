using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// What the flow layouts of the native layouter share: the basic flow type of a shape, the
    /// compression levels and spacings of the flow configuration, and the licensed layouter.
    /// </summary>
    public static class FlowCustomLayoutRenderer
    {
        /// <summary>
        /// The flow role of a shape. The structure shapes of a flow lie between Event and SE;
        /// None is a shape that is no flow node (connections, corona shapes, shapes without a
        /// shape reference), Unknown a flow node of no known role.
        /// </summary>
        public enum BasicShapeType
        {
            None,
            Unknown,
            Event,
            Function,
            /// <summary>
            /// A value-added chain: a process shape.
            /// </summary>
            VAC,
            Rule,
            AND,
            OR,
            XOR,
            /// <summary>
            /// A process interface.
            /// </summary>
            SE
        }

        /// <summary>
        /// The compression levels the layouter may use, one flag a level.
        /// </summary>
        [Flags]
        public enum CompressionLevels
        {
            None = 0,
            Cl1 = 1 << 0,
            Cl2 = 1 << 1,
            Cl3 = 1 << 2,
            Cl4 = 1 << 3,
            Cl5 = 1 << 4,
            Cl6 = 1 << 5
        }

        /// <summary>
        /// The flow configuration handed to the layouter's FlowCfg.
        /// </summary>
        public class FlowCfgInfo
        {
            public CompressionLevels HorizontalCompressionLevels { get; set; }

            public int LaneSpacing { get; set; }

            public int PoolSpacing { get; set; }

            public CompressionLevels VerticalCompressionLevels { get; set; }
        }

        /// <summary>
        /// The native layouter licensed with the installed licence key, or null when the engine
        /// cannot be had: callers report that as a licence failure.
        /// </summary>
        public static P_und_Z_CL32Lib.ILayouter CreateLayouter()
        {
            try
            {
                return EvvitorProcessLayouter.CreateLicensedLayouter(LicenseService.VirtualLicenseKey);
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The shape type of the method that the shape is drawn with.
        /// </summary>
        public static IShapeType DetermineShapeType(IShape shape, IMethod method)
        {
            return method.GetShapeType(shape);
        }

        /// <summary>
        /// The flow role of the shape after the shape reference type of the method. hasOrigin
        /// tells whether the shape stands for a model item.
        /// </summary>
        public static BasicShapeType GetBasicShapeType(IShape shape, out bool hasOrigin)
        {
            hasOrigin = shape?.Item != null;

            var shapeRefType = shape?.GetShapeRefType();
            if (!shapeRefType.HasValue)
            {
                return BasicShapeType.None;
            }

            var type = shapeRefType.Value;
            if (Is(type, ShapeRefType.Connection) || Is(type, ShapeRefType.Corona))
            {
                return BasicShapeType.None;
            }

            if (Is(type, ShapeRefType.AndRule))
            {
                return BasicShapeType.AND;
            }

            if (Is(type, ShapeRefType.OrRule))
            {
                return BasicShapeType.OR;
            }

            if (Is(type, ShapeRefType.XorRule))
            {
                return BasicShapeType.XOR;
            }

            if (Is(type, ShapeRefType.Rule))
            {
                return BasicShapeType.Rule;
            }

            if (Is(type, ShapeRefType.Event))
            {
                return BasicShapeType.Event;
            }

            if (Is(type, ShapeRefType.Function))
            {
                return BasicShapeType.Function;
            }

            if (Is(type, ShapeRefType.Process))
            {
                return BasicShapeType.VAC;
            }

            if (Is(type, ShapeRefType.Interface))
            {
                return BasicShapeType.SE;
            }

            return BasicShapeType.Unknown;
        }

        private static bool Is(ShapeRefType type, ShapeRefType flags)
        {
            return (type & flags) == flags;
        }
    }
}
