using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;

namespace Evvitor.Web.Binders.Api
{
    /// <summary>
    /// Binds a byte[] parameter to the request body as sent, whatever its content type; an empty
    /// body gives an empty array.
    /// </summary>
    public class RawBodyAttribute : ParameterBindingAttribute
    {
        public override HttpParameterBinding GetBinding(HttpParameterDescriptor parameter)
        {
            return new RawBodyParameterBinding(parameter);
        }

        private class RawBodyParameterBinding : HttpParameterBinding
        {
            public RawBodyParameterBinding(HttpParameterDescriptor descriptor) : base(descriptor)
            {
            }

            public override bool WillReadBody => true;

            public override async Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                var content = actionContext.Request.Content;
                SetValue(actionContext, content == null ? new byte[0] : await content.ReadAsByteArrayAsync());
            }
        }
    }
}
