using System.Net.Http;
using System.Text;
using Refit;
using Evvitor.Api.Clients.GraphicService;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Has the tenant's graphic service lay out process flows. Returns null when the service
    /// address is unknown or the response is not successful.
    /// </summary>
    public class ExternalGraphicService : IExternalGraphicService
    {
        private const string GRAPHIC_SERVICE_PRODUCT_ID = "service-graphic";

        public int Sequence => 100;

        public string ServiceName => "External Graphic Service";

        public string GetLayouts(IContext context, string requestJson)
        {
            if (context == null)
            {
                throw new ParameterException(nameof(context), nameof(GetLayouts));
            }

            // The address comes from the operations service, like the other tenant services.
            var url = context.GetServer(GRAPHIC_SERVICE_PRODUCT_ID)?.Url;
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var client = RestService.For<IGraphicServiceApi>(url);
            var response = client.GetCalculatedLayout(new StringContent(requestJson, Encoding.UTF8, "application/json")).Result;

            if (!response.IsSuccessStatusCode)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to graphic service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
