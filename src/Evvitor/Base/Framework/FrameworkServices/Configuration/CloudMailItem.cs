using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Services.CloudMailModels;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Data structure for a request to the cloud mail service:
    /// the client credentials and a list of mail data objects.
    /// </summary>
    public class CloudMailItem
    {
        /// <summary>
        /// The client credentials are sent together with every request.
        /// </summary>
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// Each entry describes one mail to send.
        /// </summary>
        public List<CloudMailData> Data { get; set; }
    }
}
