/*
 * Extends attribute displays with a rotation and an explicit size.
 */
using System.Drawing;

namespace Evvitor.Base.Framework
{
    public interface IAttributeDisplay2 : IAttributeDisplay, IStorable
    {
        float Rotation { get; set; }

        SizeF Size { get; set; }
    }
}
