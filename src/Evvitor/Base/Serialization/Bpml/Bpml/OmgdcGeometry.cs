/*
 * Common base of bounds and waypoints that holds named coordinate scale constants; it has no
 * state.
 */
namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class OmgdcGeometry
    {
        public const float SCALE_TO_RESOLUTION_72DPI = 0.353f;
        public const float SCALE_TO_RESOLUTION_96DPI = 0.265f;
        public const float SCALE_TO_RESOLUTION_EVVITOR_SVG = 0.284f;

        public OmgdcGeometry()
        {
        }
    }
}
