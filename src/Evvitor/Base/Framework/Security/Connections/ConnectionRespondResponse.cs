namespace Evvitor.Base.Framework.Security.Connections {
    /// <summary>
    /// The answer of Connect/RespondConnection.
    /// </summary>
    public class ConnectionRespondResponse {
        public string SourceKey { get; set; }
    }
}
