using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Identity and roles of the current user.
	/// </summary>
	public interface IUserService : IService
	{
		/// <summary>
		/// Gets the current user entity.
		/// </summary>
		IUser CurrentUserEntity { get; }

		/// <summary>
		/// Gets the current login name of the user.
		/// </summary>
		string CurrentUserName { get; }

		/// <summary>
		/// All roles of the current user; IsCurrentUserInRole tests a single one.
		/// </summary>
		IEnumerable<Role> GetRolesOfCurrentUser();

		/// <summary>
		/// Determines whether the current user is in the specified role.
		/// </summary>
		/// <param name="role">The role that should be used to determine whether the user is in that role.</param>
		/// <returns>True if the current user is in the specified role.</returns>
		bool IsCurrentUserInRole(Role role);
	}
}
