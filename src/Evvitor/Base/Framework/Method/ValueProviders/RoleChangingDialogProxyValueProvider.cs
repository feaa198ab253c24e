/*
 * Writes role flags as a cumulative ladder, so setting one ATX_ROLE_ attribute updates every role
 * in a fixed order. Only boolean values on ATX_ROLE_ types are applied, and a current user who is
 * not an admin gets no changes.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;

	/// <inheritdoc />
	public class RoleChangingDialogProxyValueProvider : DialogProxyValueProvider
	{
		private static readonly string[] _rolesOrder =
		{
			"ATX_ROLE_VIEWER",
			"ATX_ROLE_EDITOR",
			"ATX_ROLE_APPROVER",
			"ATX_ROLE_ANALYZER",
			"ATX_ROLE_ARCHITECT",
			"ATX_ROLE_ADMINISTRATOR"
		};

		/// <inheritdoc />
		public override IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			CheckProxy(entity, out ItemProxy itemProxy, out _);

			var sets = new List<IStorable>();

			var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
			if (user != null && !user.IsAdmin())
			{
				return sets;
			}

			if (type?.StartsWith("ATX_ROLE_", StringComparison.OrdinalIgnoreCase) != true)
			{
				return sets;
			}

			if (value is bool @bool)
			{
				var currentIndex = Array.IndexOf(_rolesOrder, type);
				for (var index = 0; index < _rolesOrder.Length; index++)
				{
					// Example: ATX_ROLE_APPROVER has index 2; true sets viewer, editor and
					// approver, false sets only viewer and editor, and all higher roles become
					// false. A type not in the list gives index -1, so every role becomes false.
					var includeIndex = @bool ? index <= currentIndex : index < currentIndex;

					// Each role is also marked as set, whatever its new value.
					sets.AddRange(itemProxy.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute(this, _rolesOrder[index], culture), true));
					sets.AddRange(itemProxy.OriginItem.SetAttributeValue(_rolesOrder[index], culture, includeIndex));
				}
			}

			return sets;
		}
	}
}
