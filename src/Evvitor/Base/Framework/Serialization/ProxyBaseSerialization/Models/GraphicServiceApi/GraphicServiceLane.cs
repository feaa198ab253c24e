/*
 * Identifies one diagram lane by the id of its defining element; the empty constructor leaves that
 * id null.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceLane
    {
        public GraphicServiceLane() 
        {
        }

        public GraphicServiceLane(string laneRelevantElementId)
        {
            LaneRelevantElementId = laneRelevantElementId;
        }

        public string LaneRelevantElementId { get; set; }
    }
}
