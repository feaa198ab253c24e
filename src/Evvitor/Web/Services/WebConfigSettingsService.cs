/*
 * Looks up settings first in the web application's properties and then in the web.config
 * appSettings. The fallback is returned only when neither source has the name. The culture
 * overload adds the culture's LCID to the name, so a culture-specific lookup never falls back to
 * the plain name.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.WebUtilities;
using System.Globalization;
using System.Web.Configuration;

namespace Evvitor.Web.Services
{
    public class WebConfigSettingsService : ISettingsService
    {
        #region Public Properties

        public int Sequence
        {
            get
            {
                return 100;
            }
        }

        public string ServiceName
        {
            get
            {
                return "web.config Settings Service";
            }
        }

        #endregion Public Properties

        #region Public Methods

        public string GetValue(string name, CultureInfo culture, string fallback = null)
        {
            // Example: the name Title with culture de-DE (LCID 1031) looks up "Title:1031"; the
            // bare "Title" is not tried afterwards.
            string settingName = string.Format("{0}:{1}", name, culture.LCID);
            string value = WebApplication.Current?.Properties?.GetProperty(settingName);

            if (value == null)
            {
                value = WebConfigurationManager.AppSettings[settingName] ?? fallback;
            }

            return value;
        }

        public string GetValue(string name, string fallback = null)
        {
            // A null name is looked up as the empty name.
            string settingName = name ?? "";
            string value = WebApplication.Current?.Properties?.GetProperty(settingName);

            if (value == null)
            {
                value = WebConfigurationManager.AppSettings[settingName] ?? fallback;
            }

            return value;
        }
        #endregion Public Methods
    }
}
