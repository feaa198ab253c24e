#region Using directives

using System;
using System.ComponentModel;

#endregion

namespace Evvitor.Plugin.Document {
	/// <summary>
	/// This class validates license keys controlling the ability to export file
	/// or print document from Evvitor.
	/// </summary>
	public sealed class EvvitorDocumentLicenseProvider : LicenseProvider {
		/// <summary>
		/// Gets a license from the context.
		/// </summary>
		/// <param name="context">LicenseContext that controls where the provider
		/// will search for a saved license key.</param>
		/// <param name="type">A Type used to help determine search location.</param>
		/// <param name="instance">An object instance.</param>
		/// <param name="allowExceptions">true if the provider should throw an exception
		/// when a valid license cannot be found; otherwise, false.</param>
		/// <returns>An instance of the License class, if a valid license key can be
		/// retrieved from the context; otherwise, null.</returns>
		public override System.ComponentModel.License GetLicense(
			LicenseContext context,
			Type type,
			object instance,
			bool allowExceptions) {

			// Stays null unless a key check succeeds, so any failed or skipped check ends with a
			// null licence.
			EvvitorDocumentLicense license = null;
			Exception exception = null;

			// Any exception thrown while checking is captured and only surfaces when
			// allowExceptions is true.
			try {
				if (context != null && type != null && type.IsInstanceOfType(instance)) {

					// Determine license key from context or license file
					string key = context.GetSavedLicenseKey(type, null);

					// Check EvvitorDocumentExporter
					if (type == typeof(EvvitorDocumentExporter)) {

						// Both the exporter and the importer require the same "dx" feature in the
						// saved key.
						if (Evvitor.Base.Framework.Security.LicenseService.VerifyLicenseKeyFeature(
							key,
							"dx")) {

							license = new EvvitorDocumentLicense(key);
						}
					}

					// Check EvvitorDocumentImporter
					if (type == typeof(Evvitor.Plugin.Document.Importer.EvvitorDocumentImporter)) {

						if (Evvitor.Base.Framework.Security.LicenseService.VerifyLicenseKeyFeature(
							key,
							"dx")) {

							license = new EvvitorDocumentLicense(key);
						}
					}
				}
			}
			catch (Exception e) {

				// Defer exception until LicenseManager.Validate is called
				exception = e;
			}

			// When exceptions are not allowed, null is returned on failure, which callers must
			// treat as unlicensed.
			if (allowExceptions && license == null) {
				// Wraps the captured exception so its message and inner exception reach the
				// caller.
				if (exception != null)
					throw new LicenseException(type, instance, exception.Message, exception);
				throw new LicenseException(type, instance);
			}
			return license;
		}
	}


	/// <summary>
	/// Represents a license for the EvvitorDocumentExporter.
	/// </summary>
	sealed class EvvitorDocumentLicense : System.ComponentModel.License {
		private string _licenseKey;

		/// <summary>
		/// Gets the unique identifier of the license, generally a serial number.
		/// </summary>
		public override string LicenseKey {
			get { return _licenseKey; }
		}

		/// <summary>
		/// Frees resources associated with the license.
		/// </summary>
		public override void Dispose() {
			// Nothing to dispose
		}

		/// <summary>
		/// Holds the key exactly as read from the licence context; it is not checked again here.
		/// </summary>
		internal EvvitorDocumentLicense(string licenseKey) {
			_licenseKey = licenseKey;
		}
	}
}
