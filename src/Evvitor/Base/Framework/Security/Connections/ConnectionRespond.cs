namespace Evvitor.Base.Framework.Security.Connections {
    /// <summary>
    /// Sent back to the requesting system's Connect/RespondConnection action when a connection
    /// request was accepted or declined.
    /// </summary>
    public class ConnectionRespond {
        public bool IsAccepted { get; set; }
        public string SourceKey { get; set; }
        public string SourceToken { get; set; }
        public string TargetKey { get; set; }
        public string TargetToken { get; set; }
    }
}
