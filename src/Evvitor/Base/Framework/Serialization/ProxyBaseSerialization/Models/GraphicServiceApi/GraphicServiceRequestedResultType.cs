namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    /// <summary>
    /// Defines the available requested result types for GraphicService.
    /// </summary>

    public static class GraphicServiceRequestedResultType
    {
        /// <summary>
        /// json format non enriched.
        /// </summary>
        public const string SimpleJson = "json";

        /// <summary>
        /// standalone svg format enriched.
        /// </summary>
        public const string StandaloneEnrichedSvg = "sesvg";

    }
}
