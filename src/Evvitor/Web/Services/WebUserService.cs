/*
 * Serves the current user from the request's Evvitor principal. The principal is read from
 * HttpContext.Current on each call, so results follow whichever request the calling thread is
 * serving. Role queries hand that user to UserUtility.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System.Collections.Generic;
using System.Web;

namespace Evvitor.Web.Services
{
    public class WebUserService : IUserService
    {
        #region Public Properties

        public IUser CurrentUserEntity
        {
            get
            {
                // Null when there is no request context or the principal is not an
                // IEvvitorPrincipal.
                return (HttpContext.Current?.User as Evvitor.Base.WebUtilities.Security.IEvvitorPrincipal)?.User;
            }
        }

        public string CurrentUserName
        {
            get
            {
                // The name falls back step by step: the Evvitor user's name, then the request
                // identity's name, then the process account name from Environment.UserName. Calls
                // made without a request context get the account name.
                return this.CurrentUserEntity?.Name ?? HttpContext.Current?.User?.Identity?.Name ?? System.Environment.UserName;
            }
        }

        public int Sequence
        {
            get
            {
                return 100;
            }
        }

        public string ServiceName
        {
            get
            {
                return "Web User Service";
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// When there is no Evvitor principal, a null user is passed on to UserUtility, here and in
        /// IsCurrentUserInRole.
        /// </summary>
        public IEnumerable<Role> GetRolesOfCurrentUser()
        {
            return UserUtility.GetRoles(this.CurrentUserEntity);
        }

        public bool IsCurrentUserInRole(Role role)
        {
            return UserUtility.IsInRole(this.CurrentUserEntity, role);
        }

        #endregion Public Methods
    }
}
