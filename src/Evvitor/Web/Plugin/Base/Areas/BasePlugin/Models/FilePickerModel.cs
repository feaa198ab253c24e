using System.Globalization;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Describes the <c>attachment manipulator</c> configuration to be used in a link dialog.
    /// </summary>
    public class FilePickerModel
    {
        #region Constructor
        /// <summary>
        /// Initialises a new instance of the <see cref="FilePickerModel"/> class.
        /// </summary>
        /// <param name="proxy">The proxy representing an attachment manipulator configuration.</param>
        public FilePickerModel(ProxyBase proxy)
        {
            // All values are read from the primary entity with the invariant culture, so parsing
            // does not depend on the request culture.
            Id = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "AT_ID", CultureInfo.InvariantCulture);

            // Headers are kept as the single raw attribute string, not split into name and value
            // pairs.
            HttpHeader = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_REQUEST_HTTP_HEADERS", CultureInfo.InvariantCulture);

            HttpMethod = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_REQUEST_HTTP_METHOD", CultureInfo.InvariantCulture);

            // Read as an integer; the value returned when the attribute is absent depends on
            // GetAttributeValue.
            PollingInterval = StorageUtility.GetAttributeValue<int>(proxy.PrimaryEntity, "ATX_POLLING_INTERVAL", CultureInfo.InvariantCulture);

            PollingUrl = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_POLLING_URL", CultureInfo.InvariantCulture);

            Url = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_REQUEST_URL", CultureInfo.InvariantCulture);
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// The value of the attribute <c>ATX_REQUEST_HTTP_HEADERS</c> of the proxy.
        /// </summary>
        public string HttpHeader { get; private set; }

        /// <summary>
        ///  The value of the attribute <c>ATX_REQUEST_HTTP_METHOD</c> of the proxy.
        /// </summary>
        public string HttpMethod { get; private set; }

        /// <inheritdoc cref="ProxyBase.Id"/>
        public string Id { get; private set; }

        /// <summary>
        ///  The value of the attribute <c>ATX_POLLING_INTERVAL</c> of the proxy.
        /// </summary>
        public int PollingInterval { get; private set; }

        /// <summary>
        ///  The value of the attribute <c>ATX_POLLING_URL</c> of the proxy.
        /// </summary>
        public string PollingUrl { get; private set; }

        /// <summary>
        /// The value of the attribute <c>ATX_REQUEST_URL</c> of the proxy.
        /// </summary>
        public string Url { get; private set; }

        #endregion
    }
}
