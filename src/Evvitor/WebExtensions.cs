/*
 * Reads the running site's IIS bindings from the applicationHost configuration and turns them into
 * UriBinding values; GetSslBindings filters that sequence down to HTTPS, and IsApiRequest checks a
 * request header flag.
 */
using Microsoft.Web.Administration;
using Evvitor.Base.WebUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace Evvitor
{
  public static class WebExtensions
  {
    public static IEnumerable<UriBinding> GetBindings()
    {
      string siteName = HostingEnvironment.SiteName;
      var sitesSection = WebConfigurationManager.GetSection(null, null, "system.applicationHost/sites");
      foreach (var site in sitesSection.GetCollection())
      {
        if (string.Equals((string)site["name"], siteName, StringComparison.OrdinalIgnoreCase))
        {
          foreach (var binding in site.GetCollection("bindings"))
          {
            var protocol = (string)binding["protocol"];
            // Binding information has the form address:port:host, so only entries splitting into
            // exactly three parts with a numeric port are yielded; others are skipped.
            var bindingInfo = ((string)binding["bindingInformation"]).Split(':');
            int port;
            if (bindingInfo.Length == 3 && Int32.TryParse(bindingInfo[1], out port))
            {
              // An empty host part falls back to the machine name.
              yield return new UriBinding(protocol, String.IsNullOrWhiteSpace(bindingInfo[2]) ? System.Environment.MachineName : bindingInfo[2], port);
            }
          }
        }
      }
    }

    public static IEnumerable<UriBinding> GetSslBindings()
    {
      return from b in GetBindings()
             where b.Protocol == UriBinding.BindingProtocol.Https
             select b;
    }

    public static bool IsApiRequest(this HttpRequestBase request)
    {
      // The string comparison is case-sensitive, so only "True" matches; a missing header gives
      // false.
      return request.Headers.Get("evvitor-api-request") == bool.TrueString;
    }
  }
}
