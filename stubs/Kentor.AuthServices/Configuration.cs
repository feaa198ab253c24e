// Stands in for Kentor.AuthServices.Configuration (SAML2 service provider settings; Kentor.AuthServices is not
// served): the SP options and notifications that AuthConfig builds. Plain stand-in: it holds the settings; no
// SAML2 message is made or checked here.
using System;
using System.Collections.Generic;
using System.IdentityModel.Configuration;
using System.IdentityModel.Metadata;
using System.Security.Cryptography.X509Certificates;
using Kentor.AuthServices.Saml2P;
using Kentor.AuthServices.WebSso;

namespace Kentor.AuthServices.Configuration
{
    public enum SigningBehavior
    {
        IfIdpWantAuthnRequestsSigned = 0,
        Always = 1,
        Never = 2
    }

    public class ServiceCertificateCollection : List<X509Certificate2>
    {
    }

    public static class Options
    {
        /// <summary>
        /// Only a flag is set here, so this stub registers no signature algorithm, whereas Kentor's
        /// GlobalEnableSha256XmlSignatures adds the SHA-256 XML signature algorithm to .NET's
        /// crypto configuration.
        /// </summary>
        public static bool Sha256XmlSignaturesEnabled { get; private set; }

        /// <summary>Lets SHA-256 XML signatures be used (Kentor registers the signature algorithm once per process).</summary>
        public static void GlobalEnableSha256XmlSignatures() => Sha256XmlSignaturesEnabled = true;
    }

    public class SPOptions
    {
        private EntityId _entityId;
        private Uri _returnUrl;

        public EntityId EntityId
        {
            get => EntityIdGetter?.Invoke() ?? _entityId;
            set => _entityId = value;
        }

        public Func<EntityId> EntityIdGetter { get; set; }

        public Uri ReturnUrl
        {
            get => ReturnUrlGetter?.Invoke() ?? _returnUrl;
            set => _returnUrl = value;
        }

        public Func<Uri> ReturnUrlGetter { get; set; }

        public SigningBehavior AuthenticateRequestSigningBehavior { get; set; }

        public Func<ServiceCertificateCollection> ServiceCertificatesGetter { get; set; }

        public ServiceCertificateCollection ServiceCertificates { get; } = new ServiceCertificateCollection();

        public TimeSpan MetadataCacheDuration { get; set; }

        public TimeSpan? MetadataValidDuration { get; set; }

        public bool WantAssertionsSigned { get; set; }

        public Organization Organization { get; set; }

        public ICollection<ContactPerson> Contacts { get; } = new List<ContactPerson>();

        public IdentityConfiguration SystemIdentityModelIdentityConfiguration { get; } = new IdentityConfiguration(false);
    }

    public class KentorAuthServicesNotifications
    {
        public Func<EntityId, IDictionary<string, string>, IdentityProvider> SelectIdentityProvider { get; set; }

        public Action<Saml2AuthenticationRequest, IdentityProvider, IDictionary<string, string>> AuthenticationRequestCreated { get; set; }

        public Action<CommandResult, IDictionary<string, string>> SignInCommandResultCreated { get; set; }

        public Action<CommandResult, Saml2Response> AcsCommandResultCreated { get; set; }
    }
}
