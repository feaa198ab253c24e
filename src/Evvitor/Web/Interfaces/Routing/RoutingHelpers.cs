/*
 * Culture selection for routed requests. SetLcid takes a culture from the numeric lcid route
 * value, else a cookie, else the browser's first language. GetConfiguredCulture narrows it to one
 * the storage context holds data for. SetLcid then stores the result in the cookie, the thread
 * cultures and the route values. TryGetLcid reads the route value.
 */
namespace Evvitor.Web.Interfaces.Routing
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;
    using System.Web.WebPages;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;

    public static class RoutingHelpers
    {
        /// <summary>
        /// Name of the cookie that keeps the chosen culture name between requests.
        /// </summary>
        internal const string COOKIE = "PZ.Sy.Std.LCID";
        internal const string LCID_KEY = "lcid";

        public static CultureInfo SetLcid(this RequestContext requestContext)
        {
            var dictionary = requestContext.RouteData.Values;
            var httpContext = requestContext.HttpContext;
            var cookie = httpContext.Request.Cookies[COOKIE];
            var value = string.Empty;
            int lcid;
            // This starting value is kept when no source below yields a culture.
            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            if (TryGetLcid(dictionary, out lcid))
            {
                // A numeric lcid in the route wins; the cookie and browser languages are then not
                // consulted.
                culture = new CultureInfo(lcid);
            }
            else if (cookie != null)
            {
                value = cookie.Value;
                try
                {
                    culture = CultureInfo.GetCultureInfo(value);
                }
                catch (CultureNotFoundException)
                {
                    // An unknown name gives null, which GetConfiguredCulture turns into the
                    // thread's current UI culture.
                    culture = null;
                }
            }
            else if (httpContext.Request.UserLanguages != null
                && httpContext.Request.UserLanguages.Length > 0)
            {
                // Only the first entry of the browser's language list is tried.
                value = httpContext.Request.UserLanguages[0];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    try
                    {
                        culture = CultureInfo.GetCultureInfo(value);
                    }
                    catch (CultureNotFoundException)
                    {
                        culture = null;
                    }
                }
            }
            culture = GetConfiguredCulture(culture);
            // The cookie is rewritten when it is absent or when its value differs from the final
            // culture's name. Example: cookie "de-DE" and route lcid 1033 give en-US if that is a
            // data culture, so the cookie becomes "en-US" for a year.
            if (cookie == null || (culture != null && !culture.Name.Equals(cookie.Value)))
            {
                var newCookie = new HttpCookie(COOKIE, culture.Name)
                {
                    Expires = DateTime.Now.AddYears(1)
                };
                httpContext.Response.SetCookie(newCookie);
            }
            // Both the UI culture and the formatting culture are set, so resource text and number
            // or date formatting agree.
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            // The culture is stored as the integer LCID, replacing whatever lcid value the route
            // had.
            dictionary[LCID_KEY] = culture.LCID;
            return System.Threading.Thread.CurrentThread.CurrentUICulture;
        }

        public static bool TryGetLcid(this RouteValueDictionary dic, out int lcid)
        {
            // Only a string value parses; a missing, null or non-string value yields false with
            // lcid 0.
            if (dic.ContainsKey(LCID_KEY) && dic[LCID_KEY] != null
                && Int32.TryParse(dic[LCID_KEY] as string, out lcid))
            {
                return true;
            }
            lcid = 0;
            return false;
        }

        /// <summary>
        /// Maps a requested culture to one the storage context has data in. It tries, in order: the
        /// culture itself, its parent, a sibling with the same parent, a child of it, then the
        /// context's default.
        /// </summary>
        static CultureInfo GetConfiguredCulture(CultureInfo uiCulture)
        {
            var context = WebApplication.Current.StorageContext;
            // A null culture skips matching and yields the thread's current UI culture.
            if (uiCulture == null)
            {
                return System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            // Without a valid context or a data culture list there is nothing to match against, so
            // the culture is kept.
            if (context == null
                || !context.IsValid
                || context.DataCultures == null)
            {
                return uiCulture;
            }
            if (context.DataCultures.Any(c => c.LCID == uiCulture.LCID))
            {
                return uiCulture;
            }
            var parentCulture = uiCulture.Parent;
            if (parentCulture != null && context.DataCultures.Any(c => c.LCID == parentCulture.LCID))
            {
                return parentCulture;
            }
            // Example: de-AT with data cultures {de-DE}. There is no exact match and the parent de
            // is not listed, so this search over all cultures with parent de finds de-DE. A
            // neutral culture's invariant parent skips this step.
            if (parentCulture != null && parentCulture.LCID != CultureInfo.InvariantCulture.LCID)
            {
                var sameLanguageCulture = CultureInfo
                    .GetCultures(CultureTypes.AllCultures)
                    .FirstOrDefault(c => c.Parent.LCID == parentCulture.LCID && context.DataCultures.Any(d => d.LCID == c.LCID));
                if (sameLanguageCulture != null)
                {
                    return sameLanguageCulture;
                }
            }
            // This covers a neutral request. For "de" with data cultures {de-CH}, de-CH is chosen
            // because it is a child of de among ExternalServices.GetAllCultures() and is listed.
            var sameCountryCulture = ExternalServices.GetAllCultures().FirstOrDefault(c => c.Parent.LCID == uiCulture.LCID && context.DataCultures.Any(d => d.LCID == c.LCID));
            if (sameCountryCulture != null)
            {
                return sameCountryCulture;
            }
            // The last fallback is the context's default data culture, or the requested culture
            // when no default is set.
            return context.DefaultDataCulture ?? uiCulture;
        }
    }
}
