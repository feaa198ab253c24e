using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// Lets only administrators change user role attributes and keeps the role levels consistent.
	/// </summary>
	public class UserChangingEventHandler : IAttributeChangingEventHandler
	{
		public object OnValueChange (
			IEntity entity,
			string type,
			CultureInfo culture,
			object oldValue,
			object inputValue,
			HashSet<IEntity> changedEntities = null)
		{
			IUser user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
			// A non-admin's change is refused by returning the old value; with no current user the
			// change goes ahead.
			if (user != null && !UserUtility.IsAdmin (user))
			{
				return oldValue;
			}
			
			// Attributes that are not roles are refused the same way.
			if (type?.StartsWith ("ATX_ROLE_", System.StringComparison.OrdinalIgnoreCase) != true)
			{
				return oldValue;
			}

			// A non-bool value touches no dependent roles but is still returned as the new value.
			bool valueIsBool = inputValue is bool;
			if (valueIsBool)
			{
				bool isChecked = (bool)inputValue;
				SetRoleAttributesAndDependent (entity, type, isChecked);
			}

			// The permission string of the origin user is refreshed after every accepted role
			// change.
			if (entity is UserProxy originUser)
			{
				UserPermissionHashing.SetPermissionStringToLock(originUser.YieldThis());
			}

			return inputValue;
		}

		/// <summary>
		/// Ordered from highest to lowest role; the cascade below depends on this order.
		/// </summary>
		private static readonly string[] _rolesOrder = new[]
		{
			"ATX_ROLE_ADMINISTRATOR",
			"ATX_ROLE_ARCHITECT",
			"ATX_ROLE_ANALYZER",
			"ATX_ROLE_APPROVER",
			"ATX_ROLE_EDITOR",
			"ATX_ROLE_VIEWER",
		};

		/// <returns>returns the Role attribute type of the element at the given position</returns>
		private string SetNthRoleAttributeValueAndReturnRoleAttributeType (int n, IEntity entity, bool isChecked)
		{
			string roleAttributeType = _rolesOrder[n];

			// We never want to change the attribute of the proxy object..
			var target = entity is EntityProxy proxy ? proxy.OriginEntity : entity;


			target.SetAttributeValue (
				roleAttributeType,
				CultureInfo.InvariantCulture,
				isChecked,
				null);

			return roleAttributeType;
		}

		/// <summary>
		/// Keeps the role hierarchy consistent, with the order Administrator -> Architect -> Analyzer -> Approver -> Editor -> Viewer.
		/// Assigning a role also assigns all lower roles; revoking a role also revokes all higher roles.
		/// </summary>
		/// <param name="isChecked">if the role is being assigned or revoked</param>
		private void SetRoleAttributesAndDependent(IEntity entity, string type, bool isChecked)
		{
			if (isChecked)
			{
				// Assigning walks up from Viewer; assigning EDITOR sets VIEWER and then EDITOR
				// before stopping.
				for (int i = _rolesOrder.Length - 1; i >= 0; i--)
				{
					var roleElementAttributionType = SetNthRoleAttributeValueAndReturnRoleAttributeType(i, entity, isChecked);
					if (roleElementAttributionType == type) { break; }
				}
			}
			else
			{
				// Revoking walks down from Administrator; revoking APPROVER clears ADMINISTRATOR,
				// ARCHITECT, ANALYZER and APPROVER.
				for (int i = 0; i < _rolesOrder.Length; i++)
				{
					var roleElementAttributionType = SetNthRoleAttributeValueAndReturnRoleAttributeType(i, entity, isChecked);
					if (roleElementAttributionType == type) { break; }
				}
			}
		}
	}
}
