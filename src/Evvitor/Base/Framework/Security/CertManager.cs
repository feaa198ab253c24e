using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evvitor.Base.Framework.Security
{
    /// <summary>
    /// Checks the certificates a storage keeps for its SAML login (the request-signing certificate
    /// of the service provider).
    /// </summary>
    public class CertManager
    {
        /// <summary>
        /// Loads the certificate from its file content. It passes only when it is valid now and,
        /// if requested, carries the private key that signs the authentication requests; otherwise
        /// certificate is null.
        /// </summary>
        public bool VerifyRequestSigningCertificate(byte[] certificateBytes, out X509Certificate2 certificate, bool requirePrivateKey)
        {
            certificate = null;
            if (certificateBytes == null || certificateBytes.Length == 0)
                return false;

            X509Certificate2 loaded;
            try
            {
                loaded = new X509Certificate2(certificateBytes, (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
            }
            catch (CryptographicException)
            {
                return false;
            }

            var now = DateTime.Now;
            if (loaded.NotBefore > now || loaded.NotAfter < now || (requirePrivateKey && !loaded.HasPrivateKey))
            {
                loaded.Dispose();
                return false;
            }

            certificate = loaded;
            return true;
        }
    }
}
