/*
 * Reports one fixed user to the program, its name and user object given directly or read from
 * delegates on each access, and grants that user every role.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	public class FixedUserService : IUserService
	{
		private const string SERVICE_NAME = "Fixed User Service";
		private readonly Func<string> _userName;
		private readonly Func<IUser> _userEntity;

		/// <summary>
		/// Wrapping the values in delegates lets both constructors share one read path; unlike the
		/// delegate constructor, null values are accepted here.
		/// </summary>
		public FixedUserService(string userName, IUser userEntity) {
			_userName = () => userName;
			_userEntity = () => userEntity;
		}

		public FixedUserService(Func<string> userName, Func<IUser> userEntity) {
			if (userName == null)
				throw new ParameterException(nameof(userName), ".ctor");
			if (userEntity == null)
				throw new ParameterException(nameof(userEntity), ".ctor");
			_userName = userName;
			_userEntity = userEntity;
		}
		public IUser CurrentUserEntity => _userEntity();

		public string CurrentUserName => _userName();

		public int Sequence => 1;

		public string ServiceName => SERVICE_NAME;

		/// <summary>
		/// Yields all six roles in a fixed order.
		/// </summary>
		public IEnumerable<Role> GetRolesOfCurrentUser() {
			yield return Role.Administrator;
			yield return Role.Architect;
			yield return Role.Analyzer;
			yield return Role.Approver;
			yield return Role.Editor;
			yield return Role.Viewer;
		}

		/// <summary>
		/// Answers true for every role, matching GetRolesOfCurrentUser.
		/// </summary>
		public bool IsCurrentUserInRole(Role role) {
			return true;
		}
	}
}
