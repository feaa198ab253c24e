/*
 * Creates a user or an automation token in a storage context, with Type choosing which to create.
 * CreateUser dispatches on Type. Each create method checks its preconditions, inserts a new entity
 * through a facet's data source, fills in the entity and assigns Role. Every path reports failure
 * by returning false instead of throwing, and the two user paths refuse to create a second user
 * with the same email.
 */
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Models
{
    public class CreateUserModel
    {
        /// <summary>
        /// Leaves all properties null; neither constructor sets Type.
        /// </summary>
        public CreateUserModel()
        {

        }

        public CreateUserModel(string email, string firstname, string lastname, Role role)
        {
            Email = email;
            Firstname = firstname;
            Lastname = lastname;
            Role = role;
        }

        public string Email { get; private set; }

        public string Firstname { get; private set; }

        public string Lastname { get; private set; }

        public Role Role { get; private set; }

        public string Type { get; private set; }

        /// <summary>
        /// If type is "user" or "authUser" the user model will be used for our local storage (username and password and so on),
        /// if "authToken" is the type, we don't create a user model, instead we create a token,
        /// so that we can communicate with the data api of evvitor.
        /// Any other type creates a user that logs in via an external identity provider.
        /// </summary>
        internal bool CreateUser(IStorageContext storageContext, string mailSettings = null)
        {
            // Matching is exact and case-sensitive: "authUser" goes to the local-user path, while
            // "AuthUser" or a null Type falls through to the OAuth path.
            switch (Type)
            {
                case "user":
                case "authUser":
                    // Type is passed on as the API name of the element type to create.
                    return CreateEvvitorUser(storageContext, Type);
                case "authToken":
                    return CreateAuthToken(storageContext);
                default:
                    return CreateOAuthUser(storageContext, mailSettings);
            }
        }

        /// <summary>
        /// Inserts an "AuthToken" entity named "Primary Token" under the root element of the
        /// "Automation" facet, then gives it a far-future expiry and Role; returns false if the
        /// facet is missing or the insert yields no user.
        /// </summary>
        private bool CreateAuthToken(IStorageContext storageContext)
        {
            if (storageContext == null)
            {
                return false;
            }

            if (!storageContext.Rules.Facets.TryGetValue("Automation", out Facet facet))
            {
                return false;
            }

            var token = ContextToken.CreateContextToken(facet, storageContext);
            var proxyToBeInserted = token.FacetView.DataSource.GetProxy(token, KnownRuleSetEntities.RootElementOriginKey);
            var proxy = token.FacetView.DataSource.Insert(token, proxyToBeInserted, "AuthToken", "Primary Token");

            if (proxy == null || !(proxy.PrimaryEntity is IUser user))
            {
                return false;
            }

            proxy.SetAttributeValue("AT_VALID_UNTIL", new System.DateTime(2999, 12, 31));

            UserUtility.SetRole(user, Role);

            return true;
        }

        private bool CreateOAuthUser(IStorageContext storageContext, string mailSettings = null)
        {
            if (storageContext == null)
            {
                return false;
            }

            // Stops with false if an OAuth user with this email already exists, so repeated calls
            // with the same model do not create duplicates.
            var user = StorageFindEntitiesUtility.FindEntity<IUser>(
                storageContext.Storage,
                "ATX_PROFILE_EMAIL",
                Email,
                Base.Framework.PermissionType.None,
                "UTX_OAUTH_USER");

            if (user != null)
            {
                return false;
            }

            if (!storageContext.Rules.Facets.TryGetValue("Users", out Facet facet))
            {
                return false;
            }

            var token = ContextToken.CreateContextToken(facet, storageContext);
            // Inserted with no parent proxy and with Email as the new entity's name.
            var proxyToBeInserted = token.FacetView.DataSource.Insert(token, null, "OAuthUser", Email);

            if (proxyToBeInserted == null || !(proxyToBeInserted.PrimaryEntity is IUser newUser))
            {
                return false;
            }

            StorageUtility.SetAttributeValue(newUser, "ATX_FIRST_NAME", CultureInfo.InvariantCulture, Firstname);
            StorageUtility.SetAttributeValue(newUser, "ATX_LAST_NAME", CultureInfo.InvariantCulture, Lastname);
            StorageUtility.SetAttributeValue(newUser, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture, Email);

            // Reads the email back to confirm it was stored as given; on a mismatch the new user
            // is deleted again, so no incomplete user stays behind.
            var isValid = StorageUtility.GetAttributeValue<string>(newUser, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture) == Email;

            if (!isValid)
            {
                storageContext.Storage.Delete(StorageUtility.YieldThis(newUser));

                return false;
            }

            UserUtility.SetRole(newUser, Role);

            // With mail settings, the result is the outcome of sending the email, so false can
            // come back here even though the user was created and given its role; a disabled email
            // behaviour also yields false.
            if (!string.IsNullOrWhiteSpace(mailSettings))
            {
                var email = storageContext.Behaviours.EmailBehaviour;

                return email.IsEnabled && email.PrepareAndSendEmail(mailSettings, new System.Collections.Generic.Dictionary<string, System.Func<CultureInfo, string>>(), newUser);
            }

            return true;
        }

        private bool CreateEvvitorUser(IStorageContext storageContext, string userType)
        {
            if (storageContext == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(userType))
            {
                return false;
            }

            // The user type must exist as an element type API name in the rule set; otherwise
            // nothing is created.
            if (!storageContext.RuleSet.ElementTypesByApiName.TryGetValue(userType, out ElementType elementType))
            {
                return false;
            }

            // The duplicate check covers only the resolved element type, so the same email may
            // exist under another user type.
            var user = StorageFindEntitiesUtility.FindEntity<IUser>(storageContext.Storage, "ATX_PROFILE_EMAIL", Email, Base.Framework.PermissionType.None, elementType.Name);

            if (user != null)
            {
                return false;
            }

            if (!storageContext.Rules.Facets.TryGetValue("Users", out Facet facet))
            {
                return false;
            }

            // Uses a privileged token built on the facet token, unlike the OAuth and auth-token
            // paths, which insert with the plain facet token.
            var token = ContextToken.CreatePrivilegedContextToken(ContextToken.CreateContextToken(facet, storageContext));
            var proxyToBeInserted = token.FacetView.DataSource.Insert(token, null, elementType.Name, Email);

            if (proxyToBeInserted == null || !(proxyToBeInserted.PrimaryEntity is IUser newUser))
            {
                return false;
            }

            StorageUtility.SetAttributeValue(newUser, "ATX_FIRST_NAME", CultureInfo.InvariantCulture, Firstname);
            StorageUtility.SetAttributeValue(newUser, "ATX_LAST_NAME", CultureInfo.InvariantCulture, Lastname);
            StorageUtility.SetAttributeValue(newUser, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture, Email);

            var isValid = StorageUtility.GetAttributeValue<string>(newUser, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture) == Email;

            if (!isValid)
            {
                storageContext.Storage.Delete(StorageUtility.YieldThis(newUser));

                return false;
            }

            UserUtility.SetRole(newUser, Role);

            return true;
        }
    }
}
