/*
 * Sets every IAttributeDisplay2 of the qualifying shapes to one fixed width and height taken from
 * the operation settings. The entity overload handles a single shape or all shapes of a diagram,
 * and the storage overload searches the storage for shapes. Both pass each shape through
 * PerformConversion. That method applies the optional ShapeTypes and CustomShapeTypes filters,
 * where a null set means no restriction. It reports a change whenever a qualifying shape has at
 * least one display.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Operation which resizes all attribute displays of a shape, shapes of a diagram or all shapes of a storage.
    /// </summary>
    internal class ResizeAttributeDisplay : CustomOperationBase
    {
        #region members

        /// <summary>
        /// Allowed custom shape types, compared against the shape's upper-cased custom type; null
        /// means any custom type.
        /// </summary>
        private HashSet<string> _customShapeTypes;
        private int _height;
        /// <summary>
        /// Allowed shape types, compared against IShape.Type and also passed to the storage search;
        /// null means any type.
        /// </summary>
        private HashSet<string> _shapeTypes;
        private int _width;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ResizeAttributeDisplay"/> class.
        /// </summary>
        /// <param name="settings">
        /// (Optional) The operation settings.
        /// </param>
        public ResizeAttributeDisplay(AmlOperationSetting settings)
        {
            // With null settings, width and height stay 0 and both filters stay null, so every
            // shape's displays are resized to 0 x 0.
            if (null != settings)
            {
                // A missing Width or Height key falls back to 0.
                _width = settings.TryGetValue("Width", out var width) ? width.GetValue<int>() : 0;
                _height = settings.TryGetValue("Height", out var height) ? height.GetValue<int>() : 0;
                _shapeTypes = settings.TryGetValue("ShapeTypes", out var shapeTypes) ? shapeTypes.SplitValueToHashSet() : null;
                _customShapeTypes = settings.TryGetValue("CustomShapeTypes", out var customShapeTypes) ? customShapeTypes.SplitValueToHashSet() : null;
            }
        }

        #endregion

        #region operations

        public override bool Run(IEntity context, ConverterOptions options)
        {
            var result = false;
            // Any entity that is neither a shape nor a diagram keeps this empty sequence, and the
            // result is false.
            IEnumerable<IShape> shapes = Enumerable.Empty<IShape>();

            if (context is IShape contextShape)
            {
                shapes = contextShape.YieldThis();
            }

            if (context is IDiagram contextDiagram)
            {
                shapes = contextDiagram.GetShapes();
            }

            foreach (var shape in shapes)
            {
                if (PerformConversion(shape))
                {
                    result = true;
                }
            }

            return result;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if (null == context)
            {
                return false;
            }

            var result = false;

            // FindEntities already receives _shapeTypes, and PerformConversion applies the same
            // filter again.
            foreach (var shape in context.FindEntities(new[] { typeof(IShape) }, null, _shapeTypes).OfType<IShape>())
            {
                if (PerformConversion(shape))
                {
                    result = true;
                }
            }

            return result;
        }

        private bool PerformConversion(IShape shape)
        {
            var result = false;

            // A shape with a null Type is matched as an empty string, so it passes only if the set
            // contains "".
            if (_shapeTypes != null && _shapeTypes.Contains(shape.Type ?? string.Empty) == false)
            {
                return result;
            }

            // For example, a custom type "flow" is looked up as "FLOW"; a shape without a custom
            // type is looked up as "".
            if (_customShapeTypes != null && _customShapeTypes.Contains(shape.GetCustomType()?.ToUpper() ?? string.Empty) == false)
            {
                return result;
            }

            foreach (var attributeDisplay in shape.GetAttributeDisplays(null).OfType<IAttributeDisplay2>())
            {
                // The result becomes true as soon as one display exists, even if its size was
                // already the target size.
                result = true;
                // Every display gets the same size, so a display's own size is not kept or scaled.
                attributeDisplay.Size = new SizeF(_width, _height);
            }

            return result;
        }

        #endregion
    }
}
