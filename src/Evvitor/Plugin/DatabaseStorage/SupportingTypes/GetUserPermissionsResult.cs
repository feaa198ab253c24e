/*
 * Mutable record that pairs an entity's Guid key and type string with its
 * UserPermissions<IPrimaryKey>, compared by value.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
	public record GetUserPermissionsResult
	{
		public Guid EntityKey { get; set; }

		public String EntityType { get; set; }

		public UserPermissions<IPrimaryKey> Permissions { get; set; }
	}
}
