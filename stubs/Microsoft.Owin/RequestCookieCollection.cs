// Stands in for RequestCookieCollection, IReadableStringCollection and ReadableStringCollection of Microsoft.Owin:
// the request's cookies and query values by name (null when missing).
using System.Collections.Specialized;
using System.Web;

namespace Microsoft.Owin
{
    public class RequestCookieCollection
    {
        private readonly HttpCookieCollection _cookies;

        public RequestCookieCollection(HttpCookieCollection cookies)
        {
            _cookies = cookies;
        }

        public string this[string key] => _cookies?[key]?.Value;
    }

    public interface IReadableStringCollection
    {
        string this[string key] { get; }
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        private readonly NameValueCollection _values;

        public ReadableStringCollection(NameValueCollection values)
        {
            _values = values;
        }

        public string this[string key] => _values?[key];
    }
}
