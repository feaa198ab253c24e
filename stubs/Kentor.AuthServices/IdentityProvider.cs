// Stands in for IdentityProvider of Kentor.AuthServices (not served): a SAML2 identity provider's settings as
// AuthConfig builds them (plain stand-in, see Configuration.cs).
using System;
using System.IdentityModel.Metadata;
using Kentor.AuthServices.Configuration;
using Kentor.AuthServices.WebSso;

namespace Kentor.AuthServices
{
    public class IdentityProvider
    {
        public IdentityProvider(EntityId entityId, SPOptions spOptions)
        {
            EntityId = entityId;
            SPOptions = spOptions;
        }

        public EntityId EntityId { get; }

        public SPOptions SPOptions { get; }

        public Uri SingleSignOnServiceUrl { get; set; }

        public Uri SingleLogoutServiceUrl { get; set; }

        public Saml2BindingType Binding { get; set; }

        public bool AllowUnsolicitedAuthnResponse { get; set; }

        public bool WantAuthnRequestsSigned { get; set; }

        public string MetadataLocation { get; set; }
    }
}
