using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Models.Auth
{
    /// <summary>
    /// The model that represents the authentication provider selection breadcrumb step
    /// </summary>
    public class SelectModel : IEnumerable<SelectModel.AuthProviderProperties>
    {
        private readonly IEnumerable<AuthProviderData> _authProviders;

        private readonly IContext _context;

        /// <summary>
        ///     Initializes a new instance of the SelectModel with the collection of authentication providers enabled for the
        ///     current platform context
        /// </summary>
        /// <param name="context">The current platform context</param>
        /// <param name="authProviders">The collection of authentication providers to presented on the login screen</param>
        public SelectModel(IContext context, IEnumerable<AuthProviderData> authProviders)
        {
            _context = context;
            _authProviders = authProviders;
        }

        /// <summary>
        /// Determine whether or not the user has failed authentication for a protected resource
        /// </summary>
        public bool IsUnauthorized { get; set; }

        /// <summary>
        /// Get or set the reason why a user logon request has failed.
        /// </summary>
        public string LoginFailureRemark { get; set; }

        /// <summary>
        /// Returns an enumerator that iterates through a collection of authentication providers
        /// </summary>
        /// <returns>An enumerator that iterates through a collection of authentication providers</returns>
        public IEnumerator<AuthProviderProperties> GetEnumerator()
        {
            // The data culture is read once per enumeration, so every provider's attributes are
            // read in the same culture.
            CultureInfo culture = ExternalServices.GetDataCulture();

            // The projection is lazy and re-run on each enumeration. A null provider gives an
            // entry with all fields null. A null provider collection throws here.
            return _authProviders.Select(
                authProvider => new AuthProviderProperties
                {
                    Id = authProvider?.AuthenticationService?.GetId(_context, authProvider?.ConfigItem),
                    DisplayName = authProvider?.ConfigItem?.GetAttributeValue<string>("AT_NAME", culture) ?? authProvider?.ConfigItem?.GetDisplayName(),
                    ShortDescription = authProvider?.ConfigItem?.GetAttributeValue<string>("ATX_DESC_SHORT", culture)
                }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The Authentication Provider Properties
        /// </summary>
        public class AuthProviderProperties
        {
            private string _displayName;

            /// <summary>
            /// Gets or sets the authentication provider display name
            /// </summary>
            public string DisplayName
            {
                // When the display name is blank, Id is shown instead, so a provider never appears
                // without a label if it has an Id.
                get => !string.IsNullOrWhiteSpace(_displayName) ? _displayName : Id;
                internal set => _displayName = value;
            }
            /// <summary>
            /// Gets the image URL for the authentication provider icon
            /// </summary>
            public string IconUrl { get; internal set; }
            /// <summary>
            /// Gets the unique Id for the authentication provider
            /// </summary>
            public string Id { get; internal set; }
            /// <summary>
            /// Gets the short description for the authentication provider
            /// </summary>
            public string ShortDescription { get; internal set; }
        }
    }
}
