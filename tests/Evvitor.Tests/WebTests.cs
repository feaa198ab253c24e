using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Evvitor.Web.Binders.Api;
using Xunit;

namespace Evvitor.Tests
{
    public class WebTests
    {
        // The upload of the files API (FileV1 Post) takes its body raw: the bytes arrive as sent,
        // whatever content type the request names.
        [Fact]
        public async Task RawBody_BindsTheUploadedBytesAsSent()
        {
            var content = new ByteArrayContent(new byte[] { 0, 255, 16, 13, 10 });
            content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };

            var arguments = await Bind(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/c/t/_api/v1/file") { Content = content });

            Assert.Equal(new byte[] { 0, 255, 16, 13, 10 }, arguments["fileContent"]);
        }

        // A request without a body binds an empty array, which the upload refuses as a file of length zero.
        [Fact]
        public async Task RawBody_WithoutBody_BindsNoBytes()
        {
            var arguments = await Bind(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/c/t/_api/v1/file"));

            Assert.Empty((byte[])arguments["fileContent"]);
        }

        private static async Task<System.Collections.Generic.Dictionary<string, object>> Bind(HttpRequestMessage request)
        {
            var method = typeof(UploadTarget).GetMethod(nameof(UploadTarget.Post));
            var action = new ReflectedHttpActionDescriptor(new HttpControllerDescriptor(new HttpConfiguration(), "UploadTarget", typeof(UploadTarget)), method);
            var binding = new RawBodyAttribute().GetBinding(new ReflectedHttpParameterDescriptor(action, method.GetParameters()[0]));
            var actionContext = new HttpActionContext(new HttpControllerContext { Request = request }, action);

            Assert.True(binding.WillReadBody);
            await binding.ExecuteBindingAsync(null, actionContext, CancellationToken.None);
            return actionContext.ActionArguments;
        }

        private class UploadTarget : ApiController
        {
            public void Post([RawBody] byte[] fileContent)
            {
            }
        }
    }
}
