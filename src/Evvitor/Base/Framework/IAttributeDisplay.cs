/*
 * Contract for how one attribute type is shown on a shape: alignment, display flags, font style,
 * offset, order number and port. FontStyle and Shape each come with a matching key property, and
 * only the font style can be reassigned.
 */
using System;
using System.Drawing;

namespace Evvitor.Base.Framework
{
    public interface IAttributeDisplay : IStorable
    {
        AttributeDisplayAlignment Alignment { get; set; }

        AttributeDisplayFlags DisplayFlags { get; set; }

        [StorageDependency]
        IFontStyle FontStyle { get; set; }

        IPrimaryKey FontStyleKey { get; set; }

        PointF Offset { get; set; }

        int OrderNum { get; set; }

        AttributeDisplayPort Port { get; set; }

        [StorageDependency]
        IShape Shape { get; }

        IPrimaryKey ShapeKey { get; }

        string Type { get; }
    }
}
