/*
 * Writes the size of each shape on a diagram into a configured attribute as text, using the SizeF
 * type converter with invariant culture.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class SaveShapeSize : CustomEntityOperationBase
    {
        private readonly string _attributeType;
        public SaveShapeSize(AmlOperationSetting operationSetting)
        {
            if (operationSetting != null)
            {
                // Without settings or an "AttributeType" value, the field stays null and Run does
                // nothing.
                _attributeType = operationSetting.TryGetValue("AttributeType", out var setting)
                    ? setting.Value : null;
            }
        }
        public override bool Run(IEntity entity, ConverterOptions options)
        {          
            if (entity == null || !(entity is IDiagram) || string.IsNullOrEmpty(_attributeType))
            {
                return false;
            }
            var shapes = ((IDiagram)entity).GetShapes().ToList();
            if (shapes.IsEmpty())
            {
                return false;
            }
            
            var result = false; 
            foreach (IShape shape in shapes)
            {
                // Shapes with zero width or height are skipped, so the attribute is written only
                // for sized shapes.
                if (shape.Size.Width != 0 && shape.Size.Height != 0)
                {
                    // Invariant culture keeps the decimal separator the same whatever the machine
                    // locale, so the stored text reads back consistently.
                    StorageUtility.SetAttributeValue(shape, _attributeType, CultureInfo.InvariantCulture,
                        TypeDescriptor.GetConverter(typeof(SizeF)).ConvertToString(null, CultureInfo.InvariantCulture, shape.Size), null);
                    result = true;
                }
            }
            // True only when at least one shape's size was written.
            return result;            
        }
    }
}
