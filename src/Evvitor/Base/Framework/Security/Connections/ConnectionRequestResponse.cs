namespace Evvitor.Base.Framework.Security.Connections {
    /// <summary>
    /// The answer of Connect/RequestConnection, stored on the requesting entity once validated.
    /// </summary>
    public class ConnectionRequestResponse {
        public string RequestKey { get; set; }
    }
}
