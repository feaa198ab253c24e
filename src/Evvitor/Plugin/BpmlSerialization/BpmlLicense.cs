/*
 * License object that carries the saved license key for the BPML exporter; it holds no resources,
 * so Dispose does nothing.
 */
using Evvitor.Base.Framework;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Plugin.BpmlSerialization
{
    internal sealed class BpmlLicense : License
    {
        public override string LicenseKey
        {
            get
            {
                return this._licenseKey;
            }
        }

        internal BpmlLicense(string licenseKey)
        {
            this._licenseKey = licenseKey;
        }

        public override void Dispose()
        {
        }

        private string _licenseKey;
    }
}
