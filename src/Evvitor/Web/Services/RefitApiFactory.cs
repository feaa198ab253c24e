/*
 * Builds a Refit client for interface type T that sends its requests through the given HttpClient.
 */
using System.Net.Http;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Services
{
    public class RefitApiFactory : IRefitApiFactory
    {
        public T Create<T>(HttpClient httpClient)
        {
            return Refit.RestService.For<T>(httpClient);
        }
    }
}
