/*
 * Moves the permission setting for other users out of three attribute types onto the entity's
 * permission for other users. Run pages through every entity holding a non-blank value in any of
 * those attributes, without permission restrictions. ConvertAttribute then applies the first
 * recognised value it finds and deletes each attribute holding a recognised value.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converter operation class to convert the old permission mode for other users into the permission for other users
	/// </summary>
	public class PermissionOtherUserModeToPermissionForOtherUser : CustomStorageOperationBase
	{
		/// <summary>
		/// Attribute types that may carry the setting; all three are searched and cleared.
		/// </summary>
		private const string ELEMENT_OLD_PERMISSION_OTHER_USER_MODE = "ATX_PERMISSION_OTHER_USER_MODE";
		private const string ATTRIBUTE_PERMISSION_MODE = "application/x-attribute.permission-mode";
		private const string ATTRIBUTE_PERMISSION_FOR_OTHER_USER = "application/x-attribute.permission-for-other-user";
		/// <summary>
		/// The only values converted; attributes holding any other value are kept unchanged.
		/// </summary>
		private const string VALUE_OTHER_USERS_NO_PERMISSIONS = "AVTX_OTHER_USERS_NO_PERMISSIONS";
		private const string VALUE_OTHER_USERS_UNCHANGED = "AVTX_OTHER_USERS_UNCHANGED";

		private readonly IContext _context;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context">The area context of the given area</param>
		public PermissionOtherUserModeToPermissionForOtherUser(IContext context)
		{
			_context = context;
		}

		/// <summary>
		/// Entry point for storage wide operations
		/// </summary>
		/// <param name="storage">Storage to be converted</param>
		/// <param name="options">The converter options of the convert call</param>
		/// <returns><c>true </c>if data was changed, otherwise <c>false </c></returns>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var filter = new Or(
				new ViewAttributeFilter(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace),
				new ViewAttributeFilter(ATTRIBUTE_PERMISSION_MODE, null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace),
				new ViewAttributeFilter(ATTRIBUTE_PERMISSION_FOR_OTHER_USER, null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace));

			var options2 = new ViewArgsBuilder(storage)
				.WithPermissionType(PermissionType.None) // to allow the conversion for other users
				.Filter(filter);

			bool converted = false;
			var matchingEntities = new List<IEntity>();
			// Page is incremented before each request, so the first page read is number 1.
			var page = new Paging { HasProbablyMorePages = true, Page = 0, PageSize = 100 };
			while (page.HasProbablyMorePages)
			{
				page.Page++;
				var entities = options2.WithPaging(page).Execute();

				matchingEntities.AddRange(entities);
			}

			// Conversion starts only after every page has been read, because it deletes the
			// attributes the filter selects on.
			foreach (var entity in matchingEntities)
			{
				converted |= ConvertAttribute(entity);
			}

			return converted;
		}

		private bool ConvertAttribute(IEntity entity)
		{
			IEntity targetEntity;
			// Attributes are read and deleted on the unwrapped origin entity, while the permission
			// is set through the entity as it was passed in.
			if (entity is EntityProxy proxy)
			{
				targetEntity = proxy.OriginEntity;
			}
			else
			{
				targetEntity = entity;
			}

			var attributes = targetEntity.GetAttributes(ATTRIBUTE_PERMISSION_FOR_OTHER_USER.Yield(ATTRIBUTE_PERMISSION_MODE, ELEMENT_OLD_PERMISSION_OTHER_USER_MODE), System.Globalization.CultureInfo.InvariantCulture.YieldThis());
			// Only the first recognised value sets the permission; later ones are just deleted.
			// For example, a VALUE_OTHER_USERS_NO_PERMISSIONS value followed by a
			// VALUE_OTHER_USERS_UNCHANGED value leaves no permissions and removes both attributes.
			var first = true;
			foreach (var attribute in attributes)
			{
				switch (attribute.Value.ChangeType<string>())
				{
					case VALUE_OTHER_USERS_NO_PERMISSIONS:
						if (first)
						{
							entity.SetPermissionForOtherUserToNoPermissions(_context);
							first = false;
						}
						targetEntity.Storage.Delete(attribute.PrimaryKey);
						break;
					case VALUE_OTHER_USERS_UNCHANGED:
						if (first)
						{
							entity.SetPermissionForOtherUserToUnchanged(_context);
							first = false;
						}
						targetEntity.Storage.Delete(attribute.PrimaryKey);
						break;
				}
			}

			// True when at least one recognised value was found and applied.
			return !first;
		}
	}
}
