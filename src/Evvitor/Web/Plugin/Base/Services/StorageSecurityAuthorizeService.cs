/*
 * Signs a user in from the user and pwd form fields against the users held in storage, and keeps
 * the request principal, the session and a user-name cookie in step with that user. AuthorizeCore
 * finds the user, copying them into the application storage if needed, then checks the password
 * hash, the roles and the inactive flag before reusing or replacing the principal. It returns null
 * on every path, so its effect lies in what it sets, and OnCacheAuthorization yields null as well.
 */
using System;
using System.Linq;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using System.Web.Configuration;
using System.Collections.Generic;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using System.Globalization;
using System.Text;

namespace Evvitor.Web.Plugin.Base.Services
{
	public class StorageSecurityAuthorizeService : IAuthorizeService
	{
		private const string USERNAME_COOKIE_ID = "PZ.Sy.Base.User.UserName";

		public int Sequence
		{
			get { return 25; }
		}

		public string ServiceName
		{
			get { return "Storage Security Authorize Service"; }
		}

		public bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
		{
			principal = null;


			var context = WebApplication.Current.StorageContext;

			if (context == null || !context.IsValid)
			{
				return null;
			}

			var user = httpContext.Request.Form["user"];
			var pwd = httpContext.Request.Form["pwd"];

			if (user == null || pwd == null)
			{
				return null;
			}

			if (!AuthenticationHelper.HasAtLeastOneStandardLoginEnabled(context))
			{
				return null;
			}

			var authProvider = AuthenticationHelper.GetAuthProvider(httpContext.Session, context, false);
			var authStorage = authProvider?.ConfigItem?.Storage;
			
			var usr = FindOrCopyUser(user, authStorage, context);

			// The stored password must read {hashed:...} around the PBKDF2 hash of the given
			// password, salted with the UTF-8 bytes of the user's OriginKey; a missing user or an
			// empty stored password stops here.
			if (usr == null || string.IsNullOrWhiteSpace(usr.Password) || "{hashed:" + CommonUtility.GetPBKDF2Hash(pwd, Encoding.UTF8.GetBytes(usr.OriginKey)) + "}" != usr.Password)
			{
				return null;
			}

			if (usr.GetRoles().IsEmpty() || usr.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
			{
				return null;
			}
			
			// The current principal comes from the request user, or else from the session entry
			// keyed by the EvvitorPrincipal type name, and it is kept only while it belongs to the
			// same user.
			var principalSession = httpContext.User as EvvitorPrincipal ?? httpContext.Session?[typeof(EvvitorPrincipal).FullName] as EvvitorPrincipal;

			principal = principalSession;
			if (principal == null || !usr.Equals(principalSession.User))
			{
				principal = new EvvitorPrincipal(context, usr, authProvider);


				if (httpContext.Session != null)
				{
					httpContext.Session[typeof(EvvitorPrincipal).FullName] = principal;
				}

				httpContext.User = principal;

			}

			if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID) == null)
			{
				System.Web.HttpCookie usernameCookie = new HttpCookie(USERNAME_COOKIE_ID);
				usernameCookie.Value = principal.UserName;
				httpContext.Response.Cookies.Add(usernameCookie);
			}
			else if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID) != null && httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID).Value != principal.UserName)
			{
				// When the cookie names another user, every request cookie except the ASP.NET
				// session id is expired by dating it a day back, and then the cookie is set to the
				// new name.
				foreach (var key in httpContext.Request.Cookies.AllKeys.Where(x => x != "ASP.NET_SessionId"))
				{
					httpContext.Response.Cookies[key].Expires = DateTime.Now.AddDays(-1);
				}

				httpContext.Response.Cookies.Set(new HttpCookie(USERNAME_COOKIE_ID) { Value = principal.UserName });
			}

			// Attributes are updated only when the user differs from the earlier principal's user,
			// which includes there being no earlier principal.
			if (!usr.Equals(principalSession?.User))
			{
				UserUtility.UpdateUserAttributes(usr);
			}

			return null;
		}

		public HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
		{
			var valid = AuthorizeCore(httpContext, out var principal);

			return valid == null ? (HttpValidationStatus?)null : (valid.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid);
		}

		/// <summary>
		/// Returns the user as held in the application storage. A user found there has their
		/// permissions cached again. Otherwise the user is sought in the source storage; if found,
		/// they are copied across as a transient user with name, password and type, and their
		/// permissions are recalculated. The result is null when neither storage has the user.
		/// </summary>
		private IUser FindOrCopyUser(string user, IStorage sourceStorage, IContext targetContext)
		{
			var appLayerStorage = targetContext.Storage;

			var appLayerUser = TryFindUser(appLayerStorage, user);

			if (appLayerUser == null && !ReferenceEquals(sourceStorage, appLayerStorage))
			{
				appLayerUser = TryFindUser(sourceStorage, user);

				if (appLayerUser != null)
				{
					sourceStorage.CopyTo( appLayerUser.YieldThis(), appLayerStorage, (s, u) =>
					{
						appLayerUser = s.CreateTransientUser(u.Name);

						appLayerUser.Password = u.Password;

						appLayerUser.Type = u.Type;
						
						return appLayerUser;
					});

					PermissionHelper.RecalculatePermissionsForUser(appLayerUser, targetContext, false, -1, true);
				}
			}
			else if (appLayerUser != null) 
			{
				// trigger update
				appLayerStorage.Execute(new CacheUserPermissionsCommand(appLayerUser));
			}

			return appLayerUser;
		}

	    private IUser TryFindUser(IStorage storage, string user)
	    {
	        IUser result = null;

	        if (storage != null && !string.IsNullOrWhiteSpace(user))
	        {
	            // Any exception in either query leaves the result null, so a failing storage reads
	            // as an unknown user.
	            try
	            {
	                // Users of type UTX_WebUser are matched first on ATX_PROFILE_EMAIL and then on
	                // Name, and each result is checked again for a case-insensitive exact match,
	                // so a login can be either an email or a user name.
	                var users = storage.UseViewArgs().WithPermissionType(default(PermissionType)).WithCulture(CultureInfo.InvariantCulture).WithTypeStrings("UTX_WebUser").AppendEntityType<IUser>().Filter(new ViewAttributeFilter("ATX_PROFILE_EMAIL", user)).Execute().OfType<IUser>().ToList();

	                result = users.FirstOrDefault(u => StringComparer.InvariantCultureIgnoreCase.Equals(user, u.GetAttributeValue<string>("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture)));

	                if (result == null)
	                {
	                    users = storage.UseViewArgs().WithPermissionType(default(PermissionType)).WithCulture(CultureInfo.InvariantCulture).WithTypeStrings("UTX_WebUser").AppendEntityType<IUser>().Filter(new ViewAttributeFilter("application/x-property.Name", user)).Execute().OfType<IUser>().ToList();

	                    result = users.FirstOrDefault(u => StringComparer.InvariantCultureIgnoreCase.Equals(user, u.Name));
	                }
	            }
	            catch { }
	        }

	        return result;
	    }
	}
}
