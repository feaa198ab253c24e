using System.Net.Http;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Factory for the creation of refit APIs based on a given HttpClient.
    /// </summary>
    public interface IRefitApiFactory
    {
        /// <summary>
        /// Creates a refit API based on a given HttpClient.
        /// </summary>
        T Create<T>(HttpClient httpClient);
    }
}
