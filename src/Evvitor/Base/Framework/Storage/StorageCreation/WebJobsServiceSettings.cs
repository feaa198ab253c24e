/*
 * Reads the auth token and base URL of a web jobs service from a settings item; IsValid requires
 * both.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.Storage.StorageCreation
{
	public class WebJobsServiceSettings
	{
		public WebJobsServiceSettings(IItem settingsItem)
		{
			if (settingsItem == null)
			{
				throw new ArgumentNullException(nameof(settingsItem));
			}

			AuthToken = settingsItem.GetAttributeValue<string>("ATX_AUTH_TOKEN", CultureInfo.InvariantCulture);
			// Trailing slashes are removed, so "a/b//" becomes "a/b" and callers can append paths
			// with a single slash.
			Url = settingsItem.GetAttributeValue<string>("ATX_REQUEST_URL", CultureInfo.InvariantCulture)?.TrimEnd('/');
		}

		public string AuthToken { get; set; }

		public bool IsValid => !(string.IsNullOrWhiteSpace(AuthToken) || string.IsNullOrWhiteSpace(Url));

		public string Url { get; set; }
	}
}
