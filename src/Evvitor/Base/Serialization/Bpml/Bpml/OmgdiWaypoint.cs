/*
 * One waypoint, with x and y scaled and rounded the same way as bounds. At scale 0.25, point (10,
 * 30) becomes (3, 8).
 */
using System.Drawing;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class OmgdiWaypoint : OmgdcGeometry
    {
        public OmgdiWaypoint()
        {
        }

        public OmgdiWaypoint(PointF point, float resolutionScale)
        {
            X = (int) (point.X*resolutionScale + 0.5f);
            Y = (int) (point.Y*resolutionScale + 0.5f);
        }

        [XmlAttribute("x")]
        public float X { get; set; }

        [XmlAttribute("y")]
        public float Y { get; set; }
    }
}
