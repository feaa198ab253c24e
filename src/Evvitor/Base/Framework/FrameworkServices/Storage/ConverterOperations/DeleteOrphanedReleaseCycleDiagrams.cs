/*
 * Deletes release-cycle state diagrams whose origin key is blank or no longer resolves to an
 * entity. It searches the storage for diagrams of that type that are visible with open-element
 * permission. For each one it reads the origin-key attribute and deletes the diagram by primary
 * key when the key finds nothing, and it returns true whatever was removed.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

using Evvitor.Base.Framework.FrameworkServices.Utilities;

using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class DeleteOrphanedReleaseCycleDiagrams : CustomStorageOperationBase
	{
		/// <summary>
		/// nameof yields the name's own text, which serves as the diagram type filter.
		/// </summary>
		private const string MTX_RELEASE_CYCLE_STATE=nameof(MTX_RELEASE_CYCLE_STATE);
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			IEnumerable<IDiagram> releaseCycleDiagrams = storage.FindEntities<IDiagram>(null, new[] { MTX_RELEASE_CYCLE_STATE }, permissionType:PermissionType.OpenElement);

			foreach (IDiagram diagram in releaseCycleDiagrams)
			{
				string originKey = diagram.GetAttributeValue<string>("application/x-attribute.originkey", (CultureInfo)null);

				// A blank key and a key that loads no entity are both treated as orphaned.
				if (string.IsNullOrWhiteSpace(originKey) || storage.LoadByOriginKey<IEntity>(originKey) == null)
				{
					storage.Delete(diagram.PrimaryKey);
				}
			}

			return true;
		}
	}
}
