namespace Evvitor.Base.Framework.Security.Connections {
    /// <summary>
    /// Sent by a source storage to a target system's Connect/RequestConnection action to ask for a
    /// connection between one of its entities and the target.
    /// </summary>
    public class ConnectionRequest {
        public string RequestKey { get; set; }
        public string SourceKey { get; set; }
        public string SourceToken { get; set; }
        public string SourceType { get; set; }
        public string SourceUrl { get; set; }
        public string TargetType { get; set; }
    }
}
