// Stands in for the SAML2 message and result types of Kentor.AuthServices (.Saml2P, .WebSso, .Metadata, .Owin; not
// served) that AuthConfig's notifications receive, and the OWIN options that carry the SP settings (plain
// stand-in, see Configuration.cs).
using System;
using System.Collections.Generic;
using System.IdentityModel.Metadata;
using Kentor.AuthServices.Configuration;

namespace Kentor.AuthServices.Saml2P
{
    public class Saml2AuthenticationRequest
    {
        public Uri AssertionConsumerServiceUrl { get; set; }
    }

    public class Saml2Response
    {
    }
}

namespace Kentor.AuthServices.WebSso
{
    public enum Saml2BindingType
    {
        HttpRedirect = 1,
        HttpPost = 2,
        Artifact = 3
    }

    public class CommandResult
    {
        public Uri Location { get; set; }

        public IDictionary<string, string> RelayData { get; set; }
    }
}

namespace Kentor.AuthServices.Metadata
{
    public class ExtendedEntityDescriptor : EntityDescriptor
    {
    }
}

namespace Kentor.AuthServices.Owin
{
    public class KentorAuthServicesAuthenticationOptions : Microsoft.Owin.Security.AuthenticationOptions
    {
        public KentorAuthServicesAuthenticationOptions(bool loadConfiguration) : base("KentorAuthServices")
        {
        }

        public SPOptions SPOptions { get; set; }

        public KentorAuthServicesNotifications Notifications { get; set; }

        public IDictionary<EntityId, IdentityProvider> IdentityProviders { get; } = new Dictionary<EntityId, IdentityProvider>(new EntityIdComparer());

        private class EntityIdComparer : IEqualityComparer<EntityId>
        {
            public bool Equals(EntityId x, EntityId y) => x?.Id == y?.Id;

            public int GetHashCode(EntityId obj) => obj?.Id?.GetHashCode() ?? 0;
        }
    }
}
