/*
 * Bounds written as x, y, width and height attributes, scaled by a resolution factor and rounded
 * to whole numbers, though they are stored as floats.
 */
using System.Drawing;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class OmgdcBounds : OmgdcGeometry
    {
        public OmgdcBounds()
        {
        }

        public OmgdcBounds(RectangleF bounds, float resolutionScale)
        {
            // The value is rounded by adding 0.5 and then truncating: at scale 0.25, a width of 10
            // gives 2.5 + 0.5 = 3.
            Height = (int) (bounds.Height*resolutionScale + 0.5f);
            Width = (int) (bounds.Width*resolutionScale + 0.5f);
            PosX = (int) (bounds.X*resolutionScale + 0.5f);
            PosY = (int) (bounds.Y*resolutionScale + 0.5f);
        }

        public OmgdcBounds(IShape shape, float resolutionScale, bool makeQuadratic = false)
        {
            Height = (shape.Size.Height)*resolutionScale;
            Width = (shape.Size.Width)*resolutionScale;
            PosX = (shape.Position.X)*resolutionScale;
            PosY = (shape.Position.Y)*resolutionScale;
            // Shrinks the longer side to match the shorter one and shifts the position by half the
            // cut, keeping the centre. At scale 1, a shape 40 wide by 30 high gives widthDiff 10,
            // PosX plus 5 and width 30.
            if (makeQuadratic)
            {
                float widthDiff = Width > Height ? Width - Height : 0;
                float heightDiff = Height > Width ? Height - Width : 0;
                PosX += widthDiff/2;
                PosY += heightDiff/2;
                Width -= widthDiff;
                Height -= heightDiff;
            }
            // Rounding comes after squaring, so the centring shift is kept in the result.
            Height = (int) (Height + 0.5f);
            Width = (int) (Width + 0.5f);
            PosX = (int) (PosX + 0.5f);
            PosY = (int) (PosY + 0.5f);
        }

        [XmlAttribute("height")]
        public float Height { get; set; }
        [XmlAttribute("x")]
        public float PosX { get; set; }
        [XmlAttribute("y")]
        public float PosY { get; set; }
        [XmlAttribute("width")]
        public float Width { get; set; }
    }
}
