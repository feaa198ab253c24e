using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Gives shapes the attribute displays their shape type defines, so labels can be rendered and
    /// hashed before the shape was ever opened in an editor.
    /// </summary>
    public static class RenderingHelper
    {
        /// <summary>
        /// Creates, as transient displays, each default attribute display of the shape's type whose
        /// creation mode is at least <paramref name="mode"/> and that the shape lacks; a default in
        /// Override mode is applied to an existing display too. Returns the shape's displays of
        /// those types; a shape without a known type gets none.
        /// </summary>
        public static IEnumerable<IAttributeDisplay> CreateAttributeDisplays(IMethod method, IStorage storage, IShape shape, AttributeDisplayCreationMode mode = AttributeDisplayCreationMode.Default)
        {
            var defaults = (method == null || storage == null || shape == null ? null : method.GetShapeType(shape))?.DefaultAttributeDisplay;
            if (defaults == null)
            {
                return Enumerable.Empty<IAttributeDisplay>();
            }

            var result = new List<IAttributeDisplay>();
            foreach (var defaultDisplay in defaults.Where(ad => (int)ad.CreationMode >= (int)mode))
            {
                var display = shape.GetAttributeDisplay(defaultDisplay.Type);
                var isNew = display == null;
                if (isNew)
                {
                    display = storage.CreateTransientAttributeDisplay(shape, defaultDisplay.Type);
                }
                if (display == null)
                {
                    continue;
                }
                if (isNew || defaultDisplay.CreationMode == AttributeDisplayCreationMode.Override)
                {
                    SetFromDefault(method, storage, defaultDisplay, display);
                }
                result.Add(display);
            }

            return result;
        }

        private static void SetFromDefault(IMethod method, IStorage storage, AttributeDisplay defaultDisplay, IAttributeDisplay display)
        {
            display.Alignment = defaultDisplay.Alignment;
            if (defaultDisplay.DisplayFlags != null && defaultDisplay.DisplayFlags.Length > 0)
            {
                display.DisplayFlags = defaultDisplay.DisplayFlags.Aggregate((all, flag) => all | flag);
            }

            var fontStyle = MethodHelper.CreateFontStyle(method, storage, defaultDisplay.Font);
            if (fontStyle != null)
            {
                display.FontStyle = fontStyle;
            }

            display.Offset = defaultDisplay.Offset;
            display.OrderNum = defaultDisplay.OrderNum;
            display.Port = defaultDisplay.Port;
            if (display is IAttributeDisplay2 display2)
            {
                display2.Size = defaultDisplay.Size;
                display2.Rotation = defaultDisplay.Rotation;
            }
        }
    }
}
