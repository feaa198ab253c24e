/*
 * Supplies extra page-header HTML: the asynchronous ga.js tracking snippet when the application
 * property Analytics.Google is set, and an empty string otherwise.
 */
using Evvitor.Base.Framework.Services.ContextService;
using System;
using SBF = Evvitor.Base.Framework;
using SBW = Evvitor.Base.WebUtilities;
using SWI = Evvitor.Web.Interfaces;

namespace Evvitor.Web.Services
{
  public class GoogleAnalyticsService : SWI.IAdditionalHeaderService, SBF.Services.IService
  {
    public string Html
    {
      get
      {
        // A blank or whitespace-only property value disables the snippet entirely.
        if (string.IsNullOrWhiteSpace(SBW.WebApplication.Current.Properties.GetProperty("Analytics.Google", "")))
          return String.Empty;

        // The property is read a second time here and placed verbatim into the _setAccount call.
        // The loader picks the ssl or www analytics host from the page's protocol.
        return @"
                    <script type=""text/javascript"">
                      var _gaq = _gaq || [];
                      _gaq.push(['_setAccount', '" + SBW.WebApplication.Current.Properties.GetProperty("Analytics.Google", String.Empty) + @"']);
                      _gaq.push(['_trackPageview']);
                      (function() {
                        var ga = document.createElement('script'); ga.type = 'text/javascript'; ga.async = true;
                        ga.src = ('https:' == document.location.protocol ? 'https://ssl' : 'http://www') + '.google-analytics.com/ga.js';
                        var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(ga, s);
                      })();
                    </script>";
      }
    }

    public int Sequence
    {
      get
      {
        // At 1000, the largest Sequence among the services in this document.
        return 1000;
      }
    }
    public string ServiceName
    {
      get
      {
        return "Google Analytics Service";
      }
    }
  }
}
